using Zalvalin.Basics;
using System.Data.SqlClient;
using Zalvalin.Dbms;

namespace Zalvalin.Frame
{
    /// <summary>
    /// Für Factory verwendete Dbms-Funktionen
    /// </summary>
    public class FactoryDbms
    {
        internal static DatabaseModelList DatabaseModels = new DatabaseModelList();
        public static bool BulkMode = false;

        public static void ResetModel()
        {
            // After clearing, the next ReadModel call rebuilds the models from the configuration.
            DatabaseModels.Clear();
        }

        public static void SetStandardModel(DatabaseModel model)
        {
            DatabaseModels.Standard = model;
        }

        /// <summary>
        /// databaseId is not used here; all configured connections are read at once.
        /// </summary>
        internal static void ReadModel(string databaseId)
        {
            // Double-checked: the unlocked count test skips locking once models exist, and the
            // second check inside the lock stops a second reader from adding them again.
            // GetDbmsTable reads under the same lock, so it waits until every model is added.
            if (DatabaseModels.Count == 0)
            {
                lock (DatabaseModels) 
                {
                    if (DatabaseModels.Count > 0) return; // model already read
                    // The main connection is added first, then every listed connection with a
                    // non-empty connection string.
                    if (Config.Instanz.DataConnection != null)
                    {
                        DatabaseFactory factory = DatabaseFactory.CreateFactory(Config.Instanz.DataConnection);
                        DatabaseModel model = new DatabaseModel();

                        DatabaseModels.Add(Config.Instanz.DataConnection.Number, model, factory, Config.Instanz.DataConnection);
                    }

                    foreach (DataConnection xConnection in Config.Instanz.ConnectionList)
                    {
                        if (!string.IsNullOrEmpty(xConnection.ConnectionString))
                        {
                            DatabaseFactory factory = DatabaseFactory.CreateFactory(xConnection);
                            DatabaseModel model = new DatabaseModel();

                            DatabaseModels.Add(xConnection.Number, model, factory, xConnection);
                        }
                    }
                }
            }
        }

        public static Table GetDbmsTable(string tableName, string schemaName, string databaseId = null)
        {
            ReadModel(databaseId);
            Table table;
            lock (DatabaseModels) table = DatabaseModels.GetTable(tableName, schemaName, databaseId);
            return table;
        }
    }
}
