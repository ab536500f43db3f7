/*
 * Holds the pieces of a SELECT (clause, named parameters, row limit, cascading flag, field list,
 * source and ordering) and builds the query text from them. An engine looked up by database vendor
 * rewrites the square name brackets in the clause. DataEngineList hands out one of two shared
 * DataEngine instances, and RenderSql changes Clause in place, so it has to run before GetSqlQuery
 * reads Clause.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Zalvalin.Basics
{
    [DataContract]
    public class SqlParameter
    {
        [DataMember]
        public string Name;
        [DataMember]
        public object Value;

        public SqlParameter()
        {
        }

        public SqlParameter(string name, object value)
        {
            Name = name;
            Value = value;
        }
    }

    [DataContract]
    public class SqlParameterList
    {
        [DataMember]
        public SqlParameter[] Items;
    }

    /// <summary>
    /// The part of a SELECT after its FROM, with its parameters and options.
    /// </summary>
    public class SqlWhereClause
    {
        public string Clause;
        public SqlParameter[] Parameters;
        public int? MaxResult;
        public bool? Cascading;
        public string Fields;
        public string From;
        public string OrderBy;

        public SqlWhereClause()
        {
        }

        public SqlWhereClause(string clause)
        {
            Clause = clause;
        }

        public void Add(string name, object value)
        {
            // Parameters is replaced by a new array one item longer on each call; null Parameters
            // counts as empty, and names are not checked for duplicates.
            List<SqlParameter> list = new List<SqlParameter>(Parameters ?? new SqlParameter[0]);
            list.Add(new SqlParameter(name, value));
            Parameters = list.ToArray();
        }

        /// <summary>
        /// SELECT Fields (all when none) FROM From (else table) with the clause and the order.
        /// </summary>
        public string GetSqlQuery(DbConnector conn, string table)
        {
            // Empty or whitespace Fields becomes *, and From wins over table; e.g. Fields and From
            // null, table "Customer" and Clause "WHERE Id = 1" give SELECT * FROM Customer, then
            // conn.NoLock, a space and the clause.
            string sql = "SELECT " + (string.IsNullOrWhiteSpace(Fields) ? "*" : Fields) + " FROM " + (string.IsNullOrWhiteSpace(From) ? table : From) + conn.NoLock + " " + Clause;
            if (!string.IsNullOrWhiteSpace(OrderBy)) sql += " ORDER BY " + OrderBy;
            return sql;
        }
    }

    public interface IDataEngine
    {
        string LeftNameBracket { get; }
        string RightNameBracket { get; }
        void RenderSql(SqlWhereClause where);
    }

    /// <summary>
    /// Name brackets of a vendor; RenderSql turns the code's [name] brackets into them.
    /// </summary>
    public class DataEngine : IDataEngine
    {
        public string LeftNameBracket { get; set; }
        public string RightNameBracket { get; set; }

        public void RenderSql(SqlWhereClause where)
        {
            // Square brackets are already the code's own style, so that engine leaves the clause
            // alone; otherwise every [ and ] is swapped, e.g. the quote engine turns [Name] = 1
            // into "Name" = 1.
            if (LeftNameBracket == "[" || where.Clause == null) return;
            where.Clause = where.Clause.Replace("[", LeftNameBracket).Replace("]", RightNameBracket);
        }
    }

    public static class DataEngineList
    {
        private static readonly DataEngine Brackets = new DataEngine { LeftNameBracket = "[", RightNameBracket = "]" };
        private static readonly DataEngine Quotes = new DataEngine { LeftNameBracket = "\"", RightNameBracket = "\"" };

        public static IDataEngine GetEngine(DatabaseVendor vendor)
        {
            // Only Oracle gets double quotes; every other vendor gets square brackets.
            return vendor == DatabaseVendor.Oracle ? Quotes : Brackets;
        }
    }
}
