/*
 * Tests the manager's change tracking against a fresh test database: edits to saved customers and
 * customers created through the manager are recorded, written together by SaveAll, and forgotten
 * by Reset or Detach. The optional entity cache returns a shared instance only while that instance
 * holds no unsaved edit. Each test builds its own manager.
 */
using System;
using System.Linq;
using Example;
using Xunit;

namespace Zalvalin.Frame.Tests
{
    public class UnitOfWorkTests
    {
        [Fact]
        public void ChangesAreRecordedAndSavedTogether()
        {
            ExampleManager manager = TestDatabase.NewManager();
            CustomerFactory factory = manager.CustomerFactory;
            Customer smith = factory.SaveEntity(TestDatabase.NewCustomer(manager, "Smith", "Graz"));
            Customer jones = factory.SaveEntity(TestDatabase.NewCustomer(manager, "Jones", "Wien"));
            Assert.False(manager.HaveChanges());

            smith.City = "Linz";
            smith.City = "Salzburg";
            // Two edits to City leave one PropertyChange: its original value is the city before
            // the first edit, and its value is the last one set.
            PropertyChange change = manager.FindChange(smith).PropertyChanges["City"];
            Assert.Equal("Graz", change.OriginalValue);
            Assert.Equal("Salzburg", change.Value);
            jones.Visits = 3;
            Customer brown = TestDatabase.NewCustomer(manager, "Brown", null);
            Assert.True(manager.HaveChanges());

            // The count is three: Smith and Jones were edited, and Brown was only created through
            // NewCustomer, never passed to SaveEntity.
            Assert.Equal(3, manager.SaveAll());
            Assert.False(manager.HaveChanges());
            Assert.Equal(new[] { "Brown", "Jones", "Smith" }, factory.GetEntities(new Zalvalin.Basics.SqlWhereClause("ORDER BY Name")).Select(x => x.Name));
            Assert.Equal("Salzburg", factory.GetEntity(null, smith.CustomerId).City);
            Assert.Equal(3, factory.GetEntity(null, jones.CustomerId).Visits);
            Assert.NotNull(brown.CustomerId);
        }

        [Fact]
        public void ResetAndDetachForgetChanges()
        {
            ExampleManager manager = TestDatabase.NewManager();
            Customer smith = manager.CustomerFactory.SaveEntity(TestDatabase.NewCustomer(manager, "Smith", "Graz"));
            smith.City = "Linz";
            manager.Reset(smith);
            Assert.Null(manager.FindChange(smith));

            smith.City = "Wien";
            // Resetting by type clears the pending change of every tracked Customer.
            manager.Reset(typeof(Customer));
            Assert.False(manager.HaveChanges());

            // After Detach, later edits to smith are not recorded, so SaveAll writes nothing.
            manager.Detach(smith);
            smith.City = "Graz";
            Assert.False(manager.HaveChanges());
            Assert.Equal(0, manager.SaveAll());
        }

        [Fact]
        public void CacheHandsOutOnlyUpToDateEntities()
        {
            ExampleManager manager = TestDatabase.NewManager();
            manager.EntityCacheEnabled = true;
            CustomerFactory factory = manager.CustomerFactory;
            long id = factory.SaveEntity(TestDatabase.NewCustomer(manager, "Smith", "Graz")).CustomerId.Value;

            Customer first = factory.GetEntity(null, id);
            Assert.Same(first, factory.GetEntity(null, id));
            Assert.Same(first, factory.GetEntityOnly(null, id));

            first.City = "Linz";
            // The cached instance now carries an unsaved edit, so GetEntity returns a new instance
            // loaded with the stored city.
            Customer fresh = factory.GetEntity(null, id);
            Assert.NotSame(first, fresh);
            Assert.Equal("Graz", fresh.City);

            manager.EntityCacheEnabled = false;
            // With the cache off, GetEntity returns a new instance.
            Assert.NotSame(fresh, factory.GetEntity(null, id));
        }
    }
}
