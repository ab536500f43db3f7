using System;
using System.IO;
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
            if (FactoryDbms.GetDbmsTable("Customer", null) != null) return;
            string schema = File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "schema.sql"));
            using (DbConnector conn = new DbConnector(TransactionLevel.OwnTransaction))
            {
                using (SqlCursor cursor = conn.CreateCursor(schema)) cursor.ExecuteNonQuery();
                conn.Commit();
            }
        }

        public static void Main(string[] args)
        {
            CreateDatabase();
            using (ExampleManager manager = new ExampleManager())
            {
                foreach (Customer customer in manager.CustomerFactory.GetEntities())
                    Console.WriteLine(customer.CustomerId + " " + customer.Name);
            }
        }
    }
}
