/*
 * Runs the framework's output paths against the example's SQLite database: raw SQL through
 * QueryFactory, a find result exported as CSV, SQL logging on a factory, entities turned into
 * DataTables, the parent-hierarchy check, and VisualItemList building and serialization. Each test
 * starts from TestDatabase.NewManager, so the Customer table is empty and holds only the customers
 * the test saves.
 */
using System;
using System.Data;
using System.Data.Common;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Text;
using Example;
using Xunit;
using Zalvalin.Basics;

namespace Zalvalin.Frame.Tests
{
    public class OutputTests
    {
        [Fact]
        public void QueryReturnsColumnsAndRows()
        {
            ExampleManager manager = TestDatabase.NewManager();
            manager.CustomerFactory.SaveEntity(TestDatabase.NewCustomer(manager, "Smith", "Graz"));
            manager.CustomerFactory.SaveEntity(TestDatabase.NewCustomer(manager, "Jones", "Graz"));
            QueryFactory factory = new QueryFactory(manager);
            // The query filters on a parameter and sorts by name, so the two saved customers come
            // back in a known order; the SqlParameter name must match the @city placeholder.
            Query query = new Query { SelectCommand = "SELECT CustomerId, Name FROM Customer WHERE City = @city ORDER BY Name", Parameters = new SqlParameterList { Items = new[] { new SqlParameter("@city", "Graz") } } };

            QueryResult result = factory.ExecuteQuery(query);
            Assert.Equal(new[] { "CustomerId", "Name" }, result.Columns.Select(x => x.Name));
            // Column types come back as SQL type names, not CLR types, and FieldSize carries the
            // declared length of the Name column.
            Assert.Equal(new[] { "BigInt", "NVarChar" }, result.Columns.Select(x => x.DataType));
            Assert.Equal(50, result.Columns[1].FieldSize);
            Assert.Equal(2, result.Count);
            Assert.Equal(new object[] { "Jones", "Smith" }, result.Rows.Select(x => x["Name"]));
            // MaxResults caps the rows of a later run of the same Query object: with 1, only the
            // first row in name order is returned.
            query.MaxResults = 1;
            Assert.Equal(new object[] { "Jones" }, factory.ExecuteQuery(query).Rows.Select(x => x["Name"]));

            DbException error = Assert.ThrowsAny<DbException>(() => factory.ExecuteQuery(new Query { SelectCommand = "SELECT * FROM Nowhere" }));
            Assert.Contains("no such table", error.Message);
        }

        [Fact]
        public void FindResultIsExportedAsCsv()
        {
            ExampleManager manager = TestDatabase.NewManager();
            // With the German locale the CSV header uses translated titles where they exist,
            // CreationDate and Contact keep their names, and the Kind value is written as its
            // German text.
            manager.Locale = "de";
            // The embedded quotes test CSV escaping: each double quote inside a value is doubled,
            // and the whole value is wrapped in quotes.
            Customer smith = TestDatabase.NewCustomer(manager, "Smith \"Sr\"", "Graz");
            smith.Kind = CustomerKind.Business;
            manager.CustomerFactory.SaveEntity(smith);
            Find find = manager.FindFactory.GetFindPool("Customer");
            find.Conditions[0].Conditions = "Name = Smith";
            FindResult result = manager.FindFactory.GetFindResult(find).Results.Single();
            // Setting the "-Display" entry on the result item changes what is written for City, so
            // the export prefers the display value over the stored one.
            result.Items[0]["City-Display"] = "Graz (Stmk)";

            // The returned name is relative to the application base directory and lies under Temp;
            // the file is read back with code page 1250, and its fields are separated by
            // semicolons.
            string name = EntityProvider.ExportEntityList(manager, "csv", result, null);
            Assert.StartsWith("Temp/Customer-", name);
            string[] lines = File.ReadAllLines(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, name), Encoding.GetEncoding(1250));
            Assert.Equal("\"Name\";\"Ort\";\"Betrag\";\"Besuche\";\"Geburtstag\";\"Aktiv\";\"Art\";\"Notiz\";\"CreationDate\";\"Contact\"", lines[0]);
            Assert.StartsWith("\"Smith \"\"Sr\"\"\";\"Graz (Stmk)\";\"\";\"\";\"\";\"True\";\"Firma\";", lines[1]);
        }

        [Fact]
        public void SqlLoggingWritesWhileEnabled()
        {
            ExampleManager manager = TestDatabase.NewManager();
            string log = Path.Combine(new Report().ReportDirectory, "SqlLog.txt");
            // The log is deleted first so that its content comes only from this test; File.Delete
            // does not throw when the file is absent.
            File.Delete(log);
            // The switch sits on the static Factory<Customer>, so it applies to every customer
            // factory until it is turned off.
            Factory<Customer>.EnableSqlLogging();
            manager.CustomerFactory.GetEntities("Name", "Smith");
            Factory<Customer>.DisableSqlLogging();
            Factory<Customer>.DisableSqlLogging();
            Assert.False(Factory<Customer>.IsSqlLoggingEnabled);
            string written = File.ReadAllText(log);
            Assert.Contains("GetEntities - SELECT * FROM [Customer] WHERE Name = @Name", written);
            // This call runs after logging is off, so the file must not change.
            manager.CustomerFactory.GetEntities();
            Assert.Equal(written, File.ReadAllText(log));
        }

        [Fact]
        public void EntitiesConvertToDataTables()
        {
            ExampleManager manager = TestDatabase.NewManager();
            CustomerFactory factory = manager.CustomerFactory;
            Customer smith = factory.GetEntity(null, factory.SaveEntity(TestDatabase.NewCustomer(manager, "Smith", "Graz")).CustomerId);
            // A dynamic member set to null has no value to take a type from, and ToDataTable gives
            // its column the string type.
            smith["Extra"] = null;

            DataTable table = factory.ToDataTable(smith);
            Assert.Equal(typeof(string), table.Columns["Extra"].DataType);
            Assert.Equal(typeof(long), table.Columns["CustomerId"].DataType);
            Assert.Contains("CreationDate", table.Columns.Cast<DataColumn>().Select(x => x.ColumnName));
            Assert.Equal("Graz", factory.ToDataRow(table, smith)["City"]);
            // Called without an entity, ToDataTable builds the columns of the declared Customer
            // fields, 11 here.
            Assert.Equal(11, factory.ToDataTable().Columns.Count);

            CustomerList list = factory.GetEntities();
            list[0]["Extra"] = null;
            // Score is declared as int?, yet the list table types its column as plain int, since
            // DataColumn does not accept Nullable types.
            list[0].Add("Score", 7, typeof(int?));
            DataTable rows = factory.ToDataTable(list);
            Assert.Equal("Smith", rows.Rows[0]["Name"]);
            Assert.True(rows.Columns.Contains("Extra"));
            Assert.Equal(typeof(int), rows.Columns["Score"].DataType);
        }

        [Fact]
        public void ParentHierarchyRefusesCyclesAndDepth()
        {
            ExampleManager manager = TestDatabase.NewManager();
            CustomerFactory factory = manager.CustomerFactory;
            Customer[] chain = Enumerable.Range(1, 7).Select(i => { Customer c = factory.CreateEntity(); c.CustomerId = i; c.Name = "C" + i; return c; }).ToArray();
            for (int i = 0; i < 5; i++) chain[i].Parent = chain[i + 1];
            // Checking chain[0] with chain[1] as its parent walks C2 to C6, five levels, which is
            // still allowed.
            factory.CheckParentHierarchy(chain[0], chain[1], "Parent", "CustomerId");

            // Linking C6 to C7 makes the walk six levels long, one past the limit, so the same
            // call now throws.
            chain[5].Parent = chain[6];
            Exception deep = Assert.Throws<Exception>(() => factory.CheckParentHierarchy(chain[0], chain[1], "Parent", "CustomerId"));
            Assert.Equal("Parent Hierarchy can not exceeded 5 levels", deep.Message);

            // Pointing C3 back at C1 closes the loop C1, C2, C3, C1; the walk meets the checked
            // entity after two steps, well before the depth limit, and the error names the
            // proposed parent C2.
            chain[2].Parent = chain[0];
            Exception cycle = Assert.Throws<Exception>(() => factory.CheckParentHierarchy(chain[0], chain[1], "Parent", "CustomerId"));
            Assert.Equal("'C2' can not be set as parent", cycle.Message);
        }

        [Fact]
        public void EntityListsBecomeVisualItems()
        {
            ExampleManager manager = TestDatabase.NewManager();
            manager.CustomerFactory.SaveEntity(TestDatabase.NewCustomer(manager, "Smith", "Graz"));
            manager.CustomerFactory.SaveEntity(TestDatabase.NewCustomer(manager, "Jones", "Wien"));
            CustomerList list = manager.CustomerFactory.GetEntities();

            // Built from an entity list, VisualItemList keeps the entity instances themselves and
            // takes its entity name from the list.
            VisualItemList items = new VisualItemList(list);
            Assert.Equal(2, items.Count);
            Assert.Equal("Customer", items.EntityName);
            Assert.Same(list[0], items.Items[0]);

            VisualItemList copies = new VisualItemList();
            // AddAsVisualItems instead copies each entity into a plain VisualItem, carrying over
            // VTitle and setting VItemId from the customer id.
            copies.AddAsVisualItems(list.WebEntities);
            Assert.IsType<VisualItem>(copies.Items[1]);
            Assert.Equal(list[1].VTitle, copies.Items[1].VTitle);
            Assert.Equal(list[1].CustomerId, copies.Items[1].VItemId);

            DataContractSerializer serializer = new DataContractSerializer(typeof(VisualItemList), new[] { typeof(VisualItem) });
            MemoryStream stream = new MemoryStream();
            serializer.WriteObject(stream, copies);
            stream.Position = 0;
            Assert.Equal(new[] { "Smith", "Jones" }, ((VisualItemList)serializer.ReadObject(stream)).Items.Select(x => x.VTitle));

            // The title is HTML-encoded inside the link, so markup in a name is shown as text.
            list[0].Name = "<b>Smith</b>";
            Assert.Contains(">&lt;b&gt;Smith&lt;/b&gt;</a>", manager.CustomerFactory.GetEntityLink(list[0]));
        }
    }
}
