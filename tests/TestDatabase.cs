/*
 * Gives each test a fresh start: the database is created from its schema, every Customer row is
 * deleted and committed, and a new ExampleManager is returned. NewCustomer only creates customers
 * and does not save them.
 */
using Example;
using Xunit;
using Zalvalin.Basics;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Zalvalin.Frame.Tests
{
    /// <summary>
    /// The example's SQLite database, made from its schema, with an empty Customer table.
    /// </summary>
    public static class TestDatabase
    {
        public static ExampleManager NewManager()
        {
            Program.CreateDatabase();
            using (DbConnector conn = new DbConnector(TransactionLevel.OwnTransaction))
            {
                using (SqlCursor cursor = conn.CreateCursor("DELETE FROM Customer")) cursor.ExecuteNonQuery();
                conn.Commit();
            }
            return new ExampleManager();
        }

        public static Customer NewCustomer(ExampleManager manager, string name, string city)
        {
            // Name and city may be null, as the validation tests need, and the customer is not
            // saved.
            Customer customer = manager.CustomerFactory.CreateEntity(null);
            customer.Name = name;
            customer.City = city;
            return customer;
        }
    }
}
