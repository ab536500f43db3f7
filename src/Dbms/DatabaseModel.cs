/*
 * Describes database tables by asking the database for the result schema of an empty select and
 * turning each visible result column into a Column. DatabaseModel caches tables per database and
 * calls its DatabaseFactory only when a lookup misses. DatabaseModelList maps connection numbers
 * to models and sends a null id to Standard, which is the first model added since the last Clear.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using Zalvalin.Basics;

namespace Zalvalin.Dbms
{
    /// <summary>
    /// SQL type of a column. The general types (String, Int32, ...) are what ColumnType holds;
    /// ColumnTypeExtended tells Int from BigInt. VarChar is another name of String.
    /// </summary>
    public enum ColumnType
    {
        Unknown,
        String,
        /// <summary>
        /// VarChar shares the value of String, so a column read as String also equals
        /// ColumnType.VarChar.
        /// </summary>
        VarChar = String,
        Int32,
        /// <summary>
        /// GetColumnType yields only general types; Int and BigInt appear only in
        /// ColumnTypeExtended.
        /// </summary>
        FormulaInt,
        Int,
        BigInt,
        Decimal,
        Double,
        Boolean,
        DateTime,
        Guid,
        Binary
    }

    public class Column
    {
        public string Name;
        public string DATA_TYPE;
        public bool IS_IDENTITY;
        /// <summary>
        /// Set only for string columns; every other column keeps 0.
        /// </summary>
        public int CHARACTER_MAXIMUM_LENGTH;
        public ColumnType ColumnType;
        public ColumnType ColumnTypeExtended;
    }

    public class PrimaryKey
    {
        public List<Column> Columns = new List<Column>();
    }

    public class Table
    {
        public string Name;
        public string TABLE_SCHEMA;
        public List<Column> Columns = new List<Column>();
        public PrimaryKey PrimaryKey = new PrimaryKey();

        public Column GetColumn(string name)
        {
            return Columns.Find(x => Zeichen.Eq(x.Name, name));
        }
    }

    /// <summary>
    /// Reads a table's columns, primary key and identity from the database itself.
    /// </summary>
    public class DatabaseFactory
    {
        private DataConnection Connection;

        public static DatabaseFactory CreateFactory(DataConnection connection)
        {
            return new DatabaseFactory { Connection = connection };
        }

        /// <summary>
        /// The table, or null when the database has none of that name.
        /// </summary>
        public Table ReadTable(string tableName, string schemaName)
        {
            IDataEngine engine = DataEngineList.GetEngine(Connection.Vendor);
            // Builds the quoted name with the vendor's brackets, e.g. schema "dbo" and table
            // "Customer" give [dbo].[Customer], or "dbo"."Customer" for Oracle; with no schema
            // only the table part is used.
            string name = (string.IsNullOrEmpty(schemaName) ? "" : engine.LeftNameBracket + schemaName + engine.RightNameBracket + ".") + engine.LeftNameBracket + tableName + engine.RightNameBracket;
            using (DbConnection connection = Connection.Open())
            using (DbCommand command = connection.CreateCommand())
            {
                // WHERE 1=0 returns no rows, so only the column schema of the result is read.
                command.CommandText = "SELECT * FROM " + name + " WHERE 1=0";
                DataTable schema;
                try
                {
                    // KeyInfo makes the provider report key and identity flags in the schema
                    // table, which IsKey and IsAutoIncrement are read from.
                    using (DbDataReader reader = command.ExecuteReader(CommandBehavior.KeyInfo | CommandBehavior.SchemaOnly))
                    {
                        schema = reader.GetSchemaTable();
                    }
                }
                catch (DbException)
                {
                    // A table the database does not know makes the command fail, so a missing
                    // table gives null instead of an exception.
                    return null;
                }
                Table table = new Table { Name = tableName };
                foreach (DataRow row in schema.Rows)
                {
                    // Columns the provider adds only for key information are flagged IsHidden and
                    // left out; the check runs only when the schema table has that column.
                    if (schema.Columns.Contains("IsHidden") && true.Equals(row["IsHidden"])) continue;
                    // Taken from the first visible row only; Convert.ToString of a database null
                    // gives an empty string, which stops later rows from overwriting it.
                    if (table.TABLE_SCHEMA == null) table.TABLE_SCHEMA = Convert.ToString(row["BaseSchemaName"]);
                    Type type = (Type)row["DataType"];
                    Column column = new Column
                    {
                        Name = (string)row["ColumnName"],
                        DATA_TYPE = Convert.ToString(row["DataTypeName"]),
                        IS_IDENTITY = true.Equals(row["IsAutoIncrement"]),
                        CHARACTER_MAXIMUM_LENGTH = type == typeof(string) && row["ColumnSize"] is int ? (int)row["ColumnSize"] : 0,
                        ColumnType = GetColumnType(type)
                    };
                    // A long column becomes BigInt, any other integer (general Int32) becomes Int,
                    // and everything else keeps its general type; e.g. int Visits gives Int32 and
                    // Int, decimal Amount gives Decimal twice.
                    column.ColumnTypeExtended = type == typeof(long) ? ColumnType.BigInt : column.ColumnType == ColumnType.Int32 ? ColumnType.Int : column.ColumnType;
                    table.Columns.Add(column);
                    // Key columns join the primary key in the order the schema table lists them.
                    if (true.Equals(row["IsKey"])) table.PrimaryKey.Columns.Add(column);
                }
                // With no schema from the provider or the caller, the table gets the schema main.
                if (string.IsNullOrEmpty(table.TABLE_SCHEMA)) table.TABLE_SCHEMA = string.IsNullOrEmpty(schemaName) ? "main" : schemaName;
                return table;
            }
        }

        private static ColumnType GetColumnType(Type type)
        {
            // Every integer width collapses to Int32, and Single and Double both map to Double.
            switch (Type.GetTypeCode(type))
            {
                case TypeCode.String: return ColumnType.String;
                case TypeCode.Byte:
                case TypeCode.Int16:
                case TypeCode.Int32:
                case TypeCode.Int64: return ColumnType.Int32;
                case TypeCode.Decimal: return ColumnType.Decimal;
                case TypeCode.Single:
                case TypeCode.Double: return ColumnType.Double;
                case TypeCode.Boolean: return ColumnType.Boolean;
                case TypeCode.DateTime: return ColumnType.DateTime;
            }
            // Guid and byte[] have no own TypeCode, so they are checked after the switch; any
            // other type gives Unknown.
            if (type == typeof(Guid)) return ColumnType.Guid;
            if (type == typeof(byte[])) return ColumnType.Binary;
            return ColumnType.Unknown;
        }
    }

    /// <summary>
    /// The tables of one database, read through its factory on first use.
    /// </summary>
    public class DatabaseModel
    {
        public List<Table> Tables = new List<Table>();
        public DatabaseFactory Factory;

        public Table GetTable(string tableName, string schemaName)
        {
            // The lock also covers the database read, so concurrent lookups wait for it and the
            // same table is not added twice.
            lock (Tables)
            {
                // Names compare ignoring case; the schema is compared only when one is given.
                Table table = Tables.Find(x => Zeichen.Eq(x.Name, tableName) && (schemaName == null || Zeichen.Eq(x.TABLE_SCHEMA, schemaName)));
                if (table == null && Factory != null)
                {
                    table = Factory.ReadTable(tableName, schemaName);
                    // Only found tables are cached, so a missing table is queried again on each
                    // lookup.
                    if (table != null) Tables.Add(table);
                }
                return table;
            }
        }
    }

    /// <summary>
    /// The models by connection number; Standard serves a null database id.
    /// </summary>
    public class DatabaseModelList
    {
        private readonly Dictionary<string, DatabaseModel> models = new Dictionary<string, DatabaseModel>(StringComparer.OrdinalIgnoreCase);

        public DatabaseModel Standard;

        public int Count { get { return models.Count; } }

        public void Add(string number, DatabaseModel model, DatabaseFactory factory, DataConnection connection)
        {
            model.Factory = factory;
            // A number already present is overwritten; keys ignore case.
            models[number] = model;
            // The first model added after construction or Clear becomes Standard.
            if (Standard == null) Standard = model;
        }

        public void Clear()
        {
            models.Clear();
            Standard = null;
        }

        public Table GetTable(string tableName, string schemaName, string databaseId)
        {
            // A null id goes to Standard; an id that was never added makes the dictionary indexer
            // throw KeyNotFoundException.
            DatabaseModel model = databaseId == null ? Standard : models[databaseId];
            return model == null ? null : model.GetTable(tableName, schemaName);
        }
    }
}
