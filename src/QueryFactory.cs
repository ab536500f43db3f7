/*
 * Runs a caller-supplied SQL select on a read-only connection and returns the result as
 * serializable columns and rows. ExecuteQuery binds the query's parameters by name and reads the
 * rows, capping them at MaxResults. It describes each field as a QueryColumn and copies each row
 * into a new QueryRow made by CreateEntity, which links the row to the factory's entity manager.
 */
using System;
using System.Linq;

using System.ComponentModel;
using System.Xml.Serialization;

using Zalvalin.Basics;
using System.Runtime.Serialization;

namespace Zalvalin.Frame
{
    public class QueryFactory : WebEntityFactory<QueryRow, QueryRowList>
    {
        public QueryFactory(EntityManager manager)
        {
            this.Manager = manager;
        }

        public override QueryRow CreateEntity()
        {
            QueryRow e = new QueryRow();
            // Each row gets the manager's handler, so it can obtain the manager later through
            // AquireEntityManager.
            e.AquireEntityManager += new WebEntity.EntityManagerEventHandler(Manager.AquireEntityManager);
            return e;
        }

        

        public QueryResult ExecuteQuery(Query query)
        {
            QueryResult result = new QueryResult();
            // The connector and the cursor are both disposed when the method leaves, including
            // when reading throws.
            using (DbConnector connector = new DbConnector(TransactionLevel.ReadOnly))
            {
                using (SqlCursor cursor = connector.CreateCursor(query.SelectCommand))
                {
                    if (query.Parameters != null && query.Parameters.Items != null)
                    {
                        foreach (SqlParameter p in query.Parameters.Items)
                        {
                            cursor.AddWithValue(p.Name, p.Value);
                        }
                    }

                    SqlRowReader reader = cursor.ExecuteReader();

                    // A MaxResults of 0 or less means no cap. With 250 rows read, MaxResults 100
                    // gives 100 and MaxResults 0 gives 250.
                    result.Count = query.MaxResults > 0 ? Math.Min(reader.Count, query.MaxResults) : reader.Count;
                    if (result.Count > 0)
                    {
                        // Rows stays null when no row comes back, while Columns is always sized to
                        // the field count.
                        Array.Resize<QueryRow>(ref result.Rows, result.Count);
                    }
                    Array.Resize<QueryColumn>(ref result.Columns, reader.Fields.Count);

                    for (int f = 0; f < reader.Fields.Count; f++)
                    {
                        QueryColumn column = new QueryColumn();
                        column.Name = reader.Fields[f].Name;
                        column.FieldSize = reader.Fields[f].MaxLength;
                        column.DataType = reader.Fields[f].SqlType.ToString();
                        result.Columns[f] = column;
                    }

                    // Only the first Count rows are copied, so rows beyond the cap are ignored.
                    for(int i=0; i < result.Count; i++)
                    {
                        SqlRow row = reader[i];
                        result.Rows[i] = CreateEntity();
                        Assign(result.Rows[i], row, reader, 0, -1);
                    }
                }
            }

            return result;
        }
    }

    [DataContract]
    public class Query
    {
        [DataMember]
        public string SelectCommand;

        [DataMember]
        public SqlParameterList Parameters;

        [DataMember]
        public int MaxResults = 0;
    }

    [DataContract]
    public class QueryResult
    {
        [DataMember]
        public ResultInfo ResultInfo;

        [DataMember]
        public QueryColumn[] Columns;

        [DataMember]
        public QueryRow[] Rows;

        [DataMember]
        public int Count = 0;
    }

    [DataContract]
    public class QueryRow : WebEntity
    {
    }

    public class QueryRowList : WebEntityList<QueryRow>
    {
    }

    [DataContract]
    public class QueryColumn
    {
        [DataMember]
        public string Name;

        [DataMember]
        public string DataType;

        [DataMember]
        public int? FieldSize;
    }
}
