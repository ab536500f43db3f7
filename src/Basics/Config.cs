/*
 * Reads database connections from the application's connectionStrings section into one static
 * Config, built when the class is first used. DataConnection opens a connection through the
 * ADO.NET factory registered for its provider, and the provider name also decides the vendor.
 * GetConnection finds a connection by name, or returns the main one for null.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data.Common;
using System.Linq;

namespace Zalvalin.Basics
{
    public enum DatabaseVendor
    {
        MsSql,
        Oracle,
        Sqlite
    }

    /// <summary>
    /// A database connection from the config file's connectionStrings: name is its Number,
    /// providerName the ADO.NET provider.
    /// </summary>
    public class DataConnection
    {
        public string Number;
        public string ConnectionString;
        public string ProviderName;

        public DatabaseVendor Vendor
        {
            get
            {
                // Sqlite is checked before Oracle; a provider matching neither, including the
                // default System.Data.SqlClient, counts as MsSql.
                if (Zeichen.IndexOf(ProviderName, "Sqlite") >= 0) return DatabaseVendor.Sqlite;
                if (Zeichen.IndexOf(ProviderName, "Oracle") >= 0) return DatabaseVendor.Oracle;
                return DatabaseVendor.MsSql;
            }
        }

        public DbConnection Open()
        {
            // GetFactory throws if the provider name is not registered. The returned connection is
            // already open and belongs to the caller.
            DbConnection connection = DbProviderFactories.GetFactory(ProviderName).CreateConnection();
            connection.ConnectionString = ConnectionString;
            connection.Open();
            return connection;
        }
    }

    /// <summary>
    /// The application's settings: the first connection string is the main DataConnection,
    /// the others make up ConnectionList.
    /// </summary>
    public class Config
    {
        public static Config Instanz = new Config();

        public DataConnection DataConnection;
        public List<DataConnection> ConnectionList = new List<DataConnection>();

        public Config()
        {
            foreach (ConnectionStringSettings settings in ConfigurationManager.ConnectionStrings)
            {
                // An entry with no provider name defaults to System.Data.SqlClient.
                DataConnection connection = new DataConnection { Number = settings.Name, ConnectionString = settings.ConnectionString, ProviderName = string.IsNullOrEmpty(settings.ProviderName) ? "System.Data.SqlClient" : settings.ProviderName };
                if (DataConnection == null) DataConnection = connection;
                else ConnectionList.Add(connection);
            }
        }

        /// <summary>
        /// The connection of that number; the main one for null.
        /// </summary>
        public DataConnection GetConnection(string number)
        {
            // With no connections configured, a null number returns null, while any name finds
            // nothing in the empty list and reaches the throw below.
            if (number == null || DataConnection != null && Zeichen.Eq(DataConnection.Number, number)) return DataConnection;
            DataConnection connection = ConnectionList.FirstOrDefault(x => Zeichen.Eq(x.Number, number));
            // An unknown name throws with the name in the message instead of returning null.
            Ensure.IsNotNull(connection, "No connection string named " + number);
            return connection;
        }
    }

    public static class WebServiceConfig
    {
        public static bool IsWebServiceActive = false;
    }
}
