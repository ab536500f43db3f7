/*
 * Starts the example as a self-hosted web service. It creates the database schema once if it is
 * missing, then opens a WebServiceHost for CustomerService on the loopback address with the
 * authorization behavior on its endpoint. The process then stays alive until it is killed. The
 * port comes from the first argument and defaults to 8080.
 */
using System;
using System.IO;
using System.ServiceModel.Description;
using System.ServiceModel.Web;
using System.Threading;
using Zalvalin.Basics;
using Zalvalin.Frame;

namespace Example
{
    public static class Program
    {
        /// <summary>
        /// Makes the database from the shipped schema when it has no Customer table.
        /// </summary>
        public static void CreateDatabase()
        {
            // The Customer table stands for the whole schema: when it exists nothing runs, even if
            // other tables are absent.
            if (FactoryDbms.GetDbmsTable("Customer", null) != null) return;
            string schema = File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "schema.sql"));
            using (DbConnector conn = new DbConnector(TransactionLevel.OwnTransaction))
            {
                // The whole file runs as one command in the connector's own transaction. If it
                // throws, Commit is skipped and disposing the connector rolls back.
                using (SqlCursor cursor = conn.CreateCursor(schema)) cursor.ExecuteNonQuery();
                conn.Commit();
            }
        }

        /// <summary>
        /// Serves the customer service on http://127.0.0.1:port/.
        /// </summary>
        public static WebServiceHost Start(int port)
        {
            CreateDatabase();
            WebServiceHost host = new WebServiceHost(typeof(CustomerService), new Uri("http://127.0.0.1:" + port + "/"));
            ServiceEndpoint endpoint = host.AddServiceEndpoint(typeof(ICustomerService), new System.ServiceModel.WebHttpBinding(), "");
            // Every operation passes through AuthorizationBehavior, which calls the authorization
            // manager before the operation runs.
            endpoint.Behaviors.Add(new AuthorizationBehavior(new ExampleAuthorizationManager()));
            host.Open();
            return host;
        }

        public static void Main(string[] args)
        {
            // A non-numeric first argument makes int.Parse throw before anything starts.
            int port = args.Length > 0 ? int.Parse(args[0]) : 8080;
            using (Start(port))
            {
                Console.WriteLine("Serving on http://127.0.0.1:" + port + "/ - Ctrl+C stops");
                // The using block never ends on its own, so the host closes only with the process.
                Thread.Sleep(Timeout.Infinite);
            }
        }
    }
}
