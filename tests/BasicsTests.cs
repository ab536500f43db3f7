/*
 * Tests transaction ownership of nested DbConnector instances, the reflection helpers of TypeUtil
 * and the case- and null-tolerant string helpers of Zeichen.
 */
using System;
using Example;
using Xunit;
using Zalvalin.Basics;

namespace Zalvalin.Frame.Tests
{
    public class BasicsTests
    {
        /// <summary>
        /// Counts rows through a separate connector without a transaction, so only committed rows
        /// are seen.
        /// </summary>
        private static long CountCustomers()
        {
            using (DbConnector conn = new DbConnector(TransactionLevel.None))
            using (SqlCursor cursor = conn.CreateCursor("SELECT COUNT(*) FROM Customer"))
                return Convert.ToInt64(cursor.ExecuteScalar());
        }

        [Fact]
        public void OnlyTheOwnerCommitsAndUncommittedWorkRollsBack()
        {
            ExampleManager manager = TestDatabase.NewManager();
            using (DbConnector owner = new DbConnector(TransactionLevel.OwnTransaction))
            {
                // The child is built on the owner, and the test asserts that it does not own the
                // transaction.
                using (DbConnector child = new DbConnector(owner, TransactionLevel.OwnTransaction, null))
                {
                    Assert.False(child.IsTransOwner);
                    manager.CustomerFactory.SaveEntity(child, TestDatabase.NewCustomer(manager, "Smith", null));
                    // This commit is expected to have no effect, because the owner is disposed
                    // without committing and the table stays empty.
                    child.Commit();
                }
                Assert.True(owner.IsTransOwner);
            }
            Assert.Equal(0, CountCustomers());

            // A connector of its own, named Main, owns its transaction, so its commit persists the
            // row.
            using (DbConnector owner = new DbConnector(TransactionLevel.Market, "Main"))
            {
                manager.CustomerFactory.SaveEntity(owner, TestDatabase.NewCustomer(manager, "Smith", null));
                owner.Commit();
            }
            Assert.Equal(1, CountCustomers());
            // A connection name that is not configured is expected to throw.
            Assert.Throws<Exception>(() => new DbConnector(TransactionLevel.None, "Unknown"));
        }

        [Fact]
        public void ReflectionPicksMembersAndOverloadsByName()
        {
            ExampleManager manager = TestDatabase.NewManager();
            Assert.Same(manager.CustomerFactory, manager.GetValue("CustomerFactory"));
            Assert.Null(manager.GetValue("NoFactory"));
            // No arguments pick the parameterless overload; a single null argument picks the
            // one-parameter overload, because Fits lets null match any reference or Nullable type.
            Assert.IsType<Customer>(manager.CustomerFactory.Invoke("CreateEntity"));
            Assert.Null(((Customer)manager.CustomerFactory.Invoke("CreateEntity", new object[] { null })).Parent);
            // 42 fits no CreateEntity overload, so Invoke runs out of candidates and throws
            // MissingMethodException.
            Assert.Throws<MissingMethodException>(() => manager.CustomerFactory.Invoke("CreateEntity", 42));
            // GetFields also walks the interfaces of the type, so interface properties count.
            Assert.Contains("VTitle", TypeUtil.GetFields(typeof(IVisualItem)));
            // GetMembers skips indexers, whose property name is Item.
            Assert.DoesNotContain("Item", TypeUtil.GetMembers(typeof(Customer)).Keys);
        }

        [Fact]
        public void StringHelpersIgnoreCaseAndNull()
        {
            Assert.True(Zeichen.IsEntry("edit", "validate, EDIT"));
            Assert.False(Zeichen.IsEntry("edit", null));
            // Both occurrences are replaced whatever their case.
            Assert.Equal("AND a AND b", Zeichen.Replace("where a WHERE b", "WHERE", "AND"));
            Assert.True(Zeichen.StartsWith("select *", "SELECT", StartsWithMode.IgnoreCase));
            Assert.False(Zeichen.StartsWith(null, "SELECT"));
            Assert.Equal(-1, Zeichen.IndexOf(null, "x"));
            // Two nulls count as equal.
            Assert.True(((string)null).Eq(null));
            Assert.True(Zeichen.Ne("a", null));
        }
    }
}
