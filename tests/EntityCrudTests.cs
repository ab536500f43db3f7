/*
 * Drives Customer rows through CustomerFactory: saving, loading, filtering, changing, removing and
 * saving whole lists, with checks on entity states, listing options, save and remove callbacks,
 * and refusals. The last test reads the Customer table's description from the database through
 * FactoryDbms and then replaces the standard model.
 */
using System;
using System.Linq;
using Example;
using Xunit;
using Zalvalin.Basics;
using Zalvalin.Dbms;

namespace Zalvalin.Frame.Tests
{
    public class EntityCrudTests
    {
        [Fact]
        public void CustomerRoundTripsThroughTheTable()
        {
            ExampleManager manager = TestDatabase.NewManager();
            CustomerFactory factory = manager.CustomerFactory;
            Customer smith = factory.SaveEntity(TestDatabase.NewCustomer(manager, "Smith", "Graz"));
            Customer jones = factory.SaveEntity(TestDatabase.NewCustomer(manager, "Jones", "Wien"));
            Assert.NotNull(smith.CustomerId);
            // CustomerId comes from an identity column, so the second save gets the next id.
            Assert.Equal(smith.CustomerId + 1, jones.CustomerId);
            Assert.Equal(EntityState.UpToDate, smith.EntityState);

            Customer loaded = factory.GetEntity(null, smith.CustomerId);
            Assert.Equal("Graz", loaded.City);
            // Filters once with a where clause and once with the field and value overload.
            Assert.Equal(new[] { "Jones" }, factory.GetEntities(new SqlWhereClause("WHERE City = 'Wien'")).Select(x => x.Name));
            Assert.Equal(new[] { "Smith" }, factory.GetEntities("City", "Graz").Select(x => x.Name));

            loaded.City = "Linz";
            // Setting a property is expected to mark the loaded entity as Modified before it is
            // saved.
            Assert.Equal(EntityState.Modified, loaded.EntityState);
            factory.SaveEntity(loaded);
            Assert.Equal("Linz", factory.GetEntity(null, smith.CustomerId).City);

            Assert.True(factory.RemoveEntity(jones));
            // The removed row can no longer be found by its Name pair.
            Assert.Null(factory.GetItemByPairs(null, "Name", "Jones"));

            CustomerList list = factory.GetEntities();
            list.Add(TestDatabase.NewCustomer(manager, "Brown", "Graz"));
            list.Remove(list.Single(x => x.Name == "Smith"));
            // The list holds the inserted Brown and the removed Smith, so two rows are written and
            // only Brown remains.
            Assert.Equal(2, factory.SaveEntities(list));
            Assert.Equal(new[] { "Brown" }, factory.GetEntities().Select(x => x.Name));
        }

        /// <summary>
        /// Counts the manager's save and remove notifications so the test can check how often the
        /// factory raises them.
        /// </summary>
        private class RecordingManager : ExampleManager
        {
            public int Saved, Removed;
            public override void EntitySaved(IWebEntityFactory sender, WebEntityListEventArgs e) { Saved++; }
            public override void EntityRemoved(IWebEntityFactory sender, WebEntityListEventArgs e) { Removed++; }
        }

        [Fact]
        public void ListingOptionsShapeTheSelect()
        {
            // Only the call's effect is needed here; its manager is discarded and a
            // RecordingManager is used instead.
            TestDatabase.NewManager();
            RecordingManager manager = new RecordingManager();
            CustomerFactory factory = manager.CustomerFactory;
            foreach (string name in new[] { "Smith", "Smythe", "Jones" })
                factory.SaveEntity(TestDatabase.NewCustomer(manager, name, name == "Jones" ? null : "Graz"));
            // Each of the three saves raised one EntitySaved.
            Assert.Equal(3, manager.Saved);

            // A full select, with lowercase select, and the named parameter @n registered through
            // Add.
            SqlWhereClause select = new SqlWhereClause("select * FROM Customer WHERE Name = @n");
            select.Add("@n", "Jones");
            Assert.Equal("Jones", factory.GetEntities(select).Single().Name);
            // A null value matches the row whose City is NULL.
            Assert.Equal("Jones", factory.GetEntities("City", null).Single().Name);
            Assert.Single(factory.GetEntities(new SqlWhereClause("ORDER BY Name") { MaxResult = 1 }));
            // Cascading false loads only the entity itself, which ResultInfo.EntityOnly reports.
            Customer only = factory.GetEntities(new SqlWhereClause("WHERE Name = 'Smith'") { Cascading = false }).Single();
            Assert.True(only.ResultInfo.EntityOnly);
            Assert.True(factory.GetEntityOnly(null, only.CustomerId).ResultInfo.EntityOnly);
            // ApplyEntity returns the very instance passed in.
            Assert.Same(only, factory.ApplyEntity(null, only));

            // The factory's Query narrows the base select to Graz, so LIKE 'Smy%' finds Smythe
            // only; it is set back to null so later calls use the whole table.
            factory.Query = "SELECT * FROM Customer WHERE City = 'Graz'";
            Assert.Equal("Smythe", factory.GetEntities(new SqlWhereClause("WHERE Name LIKE 'Smy%'")).Single().Name);
            Assert.Equal("Smith", factory.GetEntity(null, only.CustomerId).Name);
            factory.Query = null;

            CustomerList batch = null;
            // The handler receives the list that was saved, and after the save its DeletedItems
            // are empty.
            factory.AfterSaveEntities += (sender, e) => batch = (CustomerList)e.List;
            CustomerList list = factory.GetEntities("Name", "Jones");
            list.Remove(list[0]);
            factory.SaveEntities(list);
            Assert.Same(list, batch);
            Assert.Empty(list.DeletedItems);
            Assert.Equal(1, manager.Removed);
        }

        [Fact]
        public void RefusedStatesAndMissingRowsAreReported()
        {
            ExampleManager manager = TestDatabase.NewManager();
            CustomerFactory factory = manager.CustomerFactory;
            // A missing id gives an entity with a failed ResultInfo, not null.
            Customer missing = factory.GetEntity(null, 12345L);
            Assert.False(missing.ResultInfo.IsValid);
            Assert.Equal(ResultState.Failure, missing.ResultInfo.ResultState);

            Customer fresh = TestDatabase.NewCustomer(manager, "New", null);
            // Removing an entity that was never saved is expected to throw; after one save the
            // removal succeeds.
            Assert.Throws<Exception>(() => factory.RemoveEntity(fresh));
            factory.SaveEntity(fresh);
            Assert.True(factory.RemoveEntity(fresh));
            Assert.Equal(EntityState.Deleted, fresh.EntityState);
            // A Deleted entity cannot be saved again, and the message names its state.
            Exception refused = Assert.Throws<Exception>(() => factory.SaveEntity(fresh));
            Assert.Contains("EntityState: Deleted", refused.Message);
            Assert.Empty(factory.GetEntities());
        }

        [Fact]
        public void DatabaseModelDescribesTheTable()
        {
            // Starts from an empty model so the table is read from the database again.
            FactoryDbms.ResetModel();
            Table table = FactoryDbms.GetDbmsTable("Customer", null);
            Assert.Equal("main", table.TABLE_SCHEMA);
            Assert.Equal(new[] { "CustomerId" }, table.PrimaryKey.Columns.Select(x => x.Name));
            Assert.True(table.GetColumn("customerid").IS_IDENTITY);
            // CustomerId is a long column, so its extended type is BigInt while its general type
            // stays Int32.
            Assert.Equal(ColumnType.BigInt, table.GetColumn("CustomerId").ColumnTypeExtended);
            Assert.Equal(ColumnType.String, table.GetColumn("Name").ColumnType);
            // Holds because VarChar and String share one value.
            Assert.Equal(ColumnType.VarChar, table.GetColumn("Name").ColumnType);
            Assert.Equal(50, table.GetColumn("Name").CHARACTER_MAXIMUM_LENGTH);
            Assert.Equal(ColumnType.Int, table.GetColumn("Visits").ColumnTypeExtended);
            Assert.Equal(ColumnType.Decimal, table.GetColumn("Amount").ColumnType);
            Assert.Null(table.GetColumn("Missing"));
            Assert.Null(FactoryDbms.GetDbmsTable("NoSuchTable", null));

            // The standard model has no Factory, so only its Virtual table is found and Customer
            // gives null.
            FactoryDbms.ResetModel();
            DatabaseModel standard = new DatabaseModel();
            standard.Tables.Add(new Table { Name = "Virtual", TABLE_SCHEMA = "main" });
            FactoryDbms.SetStandardModel(standard);
            Assert.Equal("Virtual", FactoryDbms.GetDbmsTable("virtual", null).Name);
            Assert.Null(FactoryDbms.GetDbmsTable("Customer", null));
            // Naming the Main connection still finds Customer.
            Assert.NotNull(FactoryDbms.GetDbmsTable("Customer", "main", "Main"));
            FactoryDbms.ResetModel();
        }
    }
}
