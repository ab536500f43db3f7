/*
 * Wraps one ADO.NET connection and its optional transaction, both taken from Config, and lets
 * nested connectors reuse them. Commands made through any connector in a chain run on the root's
 * connection and transaction. The vendor properties supply the name brackets, parameter prefixes
 * and lock hint needed to build SQL text for the configured database.
 */
using System;
using System.Data.Common;

namespace Zalvalin.Basics
{
    public enum TransactionLevel
    {
        /// <summary>
        /// Only OwnTransaction and Market open a transaction; None and ReadOnly run without one.
        /// </summary>
        None,
        ReadOnly,
        OwnTransaction,
        Market
    }

    /// <summary>
    /// A database connection, with a transaction for OwnTransaction and Market. A connector made
    /// on a parent shares the parent's connection and transaction and owns neither; the owner
    /// commits, or rolls back and closes when disposed uncommitted.
    /// </summary>
    public class DbConnector : IDisposable
    {
        private readonly DbConnector parent;
        private readonly DataConnection dataConnection;
        private DbConnection connection;
        private DbTransaction transaction;

        public DbConnector(TransactionLevel level) : this(null, level, null)
        {
        }

        public DbConnector(TransactionLevel level, string databaseId) : this(null, level, databaseId)
        {
        }

        public DbConnector(DbConnector parent, TransactionLevel level, string databaseId)
        {
            this.parent = parent;
            if (parent != null)
            {
                // A child keeps the parent's DataConnection, opens nothing, and ignores level and
                // databaseId.
                dataConnection = parent.dataConnection;
                return;
            }
            // A null databaseId picks the main connection.
            dataConnection = Config.Instanz.GetConnection(databaseId);
            Ensure.IsNotNull(dataConnection, "No database connection is configured");
            connection = dataConnection.Open();
            // The transaction starts at once, so every command of this connector and of its
            // children joins it.
            if (level == TransactionLevel.OwnTransaction || level == TransactionLevel.Market) transaction = connection.BeginTransaction();
        }

        public bool IsTransOwner { get { return parent == null && transaction != null; } }

        public DatabaseVendor Vendor { get { return dataConnection.Vendor; } }

        public IDataEngine Engine { get { return DataEngineList.GetEngine(Vendor); } }

        public string NameCastLeft { get { return Engine.LeftNameBracket; } }

        public string NameCastRight { get { return Engine.RightNameBracket; } }

        /// <summary>
        /// Only SQL Server gets the NOLOCK hint; for the other vendors this is empty.
        /// </summary>
        public string NoLock { get { return Vendor == DatabaseVendor.MsSql ? " WITH (NOLOCK)" : ""; } }

        /// <summary>
        /// Prefix of a parameter in the statement text.
        /// </summary>
        public string PlaceHolder { get { return Vendor == DatabaseVendor.Oracle ? ":" : "@"; } }

        /// <summary>
        /// Prefix of a parameter's name in the command's parameter list.
        /// </summary>
        public string ParamNamePrefix { get { return Vendor == DatabaseVendor.Oracle ? "" : "@"; } }

        /// <summary>
        /// Both properties resolve recursively to the root of the chain, so a grandchild uses the
        /// same connection and transaction.
        /// </summary>
        private DbConnection Connection { get { return parent != null ? parent.Connection : connection; } }

        private DbTransaction Transaction { get { return parent != null ? parent.Transaction : transaction; } }

        public DbCommand CreateCommand(string sql)
        {
            DbCommand command = Connection.CreateCommand();
            command.CommandText = sql;
            // Without a transaction this is null, and the command runs outside any transaction.
            command.Transaction = Transaction;
            return command;
        }

        public SqlCursor CreateCursor(string sql)
        {
            return new SqlCursor(CreateCommand(sql));
        }

        public void Commit()
        {
            // Commit does nothing on a child or on a connector without a transaction. After a
            // commit the root has no transaction, so later commands run without one and Dispose
            // has nothing to roll back.
            if (!IsTransOwner) return;
            transaction.Commit();
            transaction.Dispose();
            transaction = null;
        }

        public void Dispose()
        {
            // Children never close the shared connection, and a second Dispose finds connection
            // null and returns.
            if (parent != null || connection == null) return;
            if (transaction != null)
            {
                transaction.Rollback();
                transaction.Dispose();
                transaction = null;
            }
            connection.Dispose();
            connection = null;
        }
    }
}
