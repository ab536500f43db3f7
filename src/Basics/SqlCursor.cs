/*
 * Wraps a DbCommand so parameters can be added and the command run, and reads a data reader's
 * columns and rows into memory. SqlRowReader copies every row during construction, so the reader
 * can be closed while the rows stay indexable and enumerable. The implicit conversion lets a
 * DbDataReader be assigned straight to a SqlRowReader, which closes the reader. Column types are
 * mapped from .NET types to SqlDbType.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;

namespace Zalvalin.Basics
{
    /// <summary>
    /// A command with its parameters.
    /// </summary>
    public class SqlCursor : IDisposable
    {
        public DbCommand Command;

        public SqlCursor(DbCommand command)
        {
            Command = command;
        }

        public string CommandText { get { return Command.CommandText; } }

        public DbParameter AddWithValue(string name, object value)
        {
            DbParameter parameter = Add(name, null);
            // A null value is sent as DBNull.Value, which providers treat as SQL NULL; the type is
            // left for the provider to infer.
            parameter.Value = value ?? DBNull.Value;
            return parameter;
        }

        public DbParameter Add(string name, DbType? type)
        {
            DbParameter parameter = Command.CreateParameter();
            parameter.ParameterName = name;
            // Without a type, the provider's default DbType stays in place.
            if (type != null) parameter.DbType = type.Value;
            Command.Parameters.Add(parameter);
            return parameter;
        }

        public DbDataReader ExecuteReader()
        {
            return Command.ExecuteReader();
        }

        public object ExecuteScalar()
        {
            return Command.ExecuteScalar();
        }

        public int ExecuteNonQuery()
        {
            return Command.ExecuteNonQuery();
        }

        public void Dispose()
        {
            // Only the command is released; the connection belongs to the connector.
            Command.Dispose();
        }
    }

    public class SqlField
    {
        public string Name;
        public int MaxLength;
        public SqlDbType SqlType;
    }

    public class SqlRow
    {
        private readonly object[] values;

        public SqlRow(object[] values)
        {
            this.values = values;
        }

        public int Count { get { return values.Length; } }

        /// <summary>
        /// Values come back as the reader gave them, with DBNull.Value standing for SQL NULL.
        /// </summary>
        public object this[int index] { get { return values[index]; } }
    }

    /// <summary>
    /// All rows and the column descriptions of a data reader, read at once.
    /// </summary>
    public class SqlRowReader : IEnumerable<SqlRow>, IDisposable
    {
        public List<SqlField> Fields = new List<SqlField>();
        private readonly List<SqlRow> rows = new List<SqlRow>();

        public SqlRowReader(DbDataReader reader, bool close)
        {
            DataTable schema = reader.GetSchemaTable();
            for (int i = 0; i < reader.FieldCount; i++)
            {
                // A missing schema table or a size that is not an int leaves MaxLength at 0.
                object size = schema == null ? null : schema.Rows[i]["ColumnSize"];
                Fields.Add(new SqlField { Name = reader.GetName(i), SqlType = ToSqlDbType(reader.GetFieldType(i)), MaxLength = size is int ? (int)size : 0 });
            }
            while (reader.Read())
            {
                object[] values = new object[reader.FieldCount];
                // Each row gets a fresh array, because GetValues fills the array passed in and the
                // row keeps it.
                reader.GetValues(values);
                rows.Add(new SqlRow(values));
            }
            // With close false, the caller keeps the reader, now positioned past the last row.
            if (close) reader.Dispose();
        }

        public static implicit operator SqlRowReader(DbDataReader reader)
        {
            // The conversion always closes the reader, so it suits only a reader needed for
            // nothing else.
            return new SqlRowReader(reader, true);
        }

        public int Count { get { return rows.Count; } }

        public int FieldCount { get { return Fields.Count; } }

        public SqlRow this[int index] { get { return rows[index]; } }

        private static SqlDbType ToSqlDbType(Type type)
        {
            // Int32 maps to Int, and so on. String, and any type not listed, such as char or
            // DateTimeOffset, ends as NVarChar.
            switch (Type.GetTypeCode(type))
            {
                case TypeCode.Boolean: return SqlDbType.Bit;
                case TypeCode.Byte: return SqlDbType.TinyInt;
                case TypeCode.Int16: return SqlDbType.SmallInt;
                case TypeCode.Int32: return SqlDbType.Int;
                case TypeCode.Int64: return SqlDbType.BigInt;
                case TypeCode.Decimal: return SqlDbType.Decimal;
                case TypeCode.Double: return SqlDbType.Float;
                case TypeCode.Single: return SqlDbType.Real;
                case TypeCode.DateTime: return SqlDbType.DateTime;
            }
            // Guid, byte[] and TimeSpan all have TypeCode.Object, so they are tested by type after
            // the switch.
            if (type == typeof(Guid)) return SqlDbType.UniqueIdentifier;
            if (type == typeof(byte[])) return SqlDbType.VarBinary;
            if (type == typeof(TimeSpan)) return SqlDbType.Time;
            return SqlDbType.NVarChar;
        }

        public IEnumerator<SqlRow> GetEnumerator()
        {
            return rows.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return rows.GetEnumerator();
        }

        public void Dispose()
        {
            // Only the rows are emptied: Count becomes 0, while Fields and FieldCount keep their
            // values.
            rows.Clear();
        }
    }
}
