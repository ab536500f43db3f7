/*
 * Finds customers through the FindFactory pool: text patterns, field and operator pairs, options
 * such as MaxResult and Cascading, and a pool spanning two entities. Seed saves three customers
 * with distinct values, and the Find helper returns the sorted names of the single result.
 */
using System;
using System.Linq;
using System.Reflection;
using Example;
using Xunit;
using Zalvalin.Basics;

namespace Zalvalin.Frame.Tests
{
    public class FindTests
    {
        private static ExampleManager Seed()
        {
            ExampleManager manager = TestDatabase.NewManager();
            CustomerFactory factory = manager.CustomerFactory;
            Customer smith = TestDatabase.NewCustomer(manager, "Smith", "Graz");
            // Smith has Amount 120, Visits 3, a birthday with a time of day and Active true; Jones
            // has Amount 40, Visits 7, Active false and no City; Goldsmith lives in Wien.
            smith.Amount = 120m; smith.Visits = 3; smith.Birthday = new DateTime(1990, 5, 1, 14, 0, 0); smith.Active = true;
            factory.SaveEntity(smith);
            Customer jones = TestDatabase.NewCustomer(manager, "Jones", null);
            jones.Amount = 40m; jones.Visits = 7; jones.Active = false;
            factory.SaveEntity(jones);
            factory.SaveEntity(TestDatabase.NewCustomer(manager, "Goldsmith", "Wien"));
            return manager;
        }

        private static string[] Find(ExampleManager manager, string pattern, params object[] pairs)
        {
            Find find = manager.FindFactory.GetFindPool("Customer");
            find.Conditions[0].Conditions = pattern;
            // Pairs are taken two at a time as a key and its value.
            for (int i = 0; i < pairs.Length; i += 2) find.Conditions[0].Add((string)pairs[i], pairs[i + 1]);
            manager.FindFactory.GetFindResult(find);
            return find.Results.Single().Items.Select(x => ((Customer)x).Name).OrderBy(x => x).ToArray();
        }

        [Fact]
        public void FindFormOffersFieldsAndFindsByPattern()
        {
            ExampleManager manager = Seed();
            // Locale de makes the form offer German captions.
            manager.Locale = "de";
            Find find = manager.FindFactory.GetFindPool("Customer");
            Assert.Single(find.Conditions);
            EntityField entity = find.Fields[0];
            Assert.Equal(EditType.Find, entity.EditType);
            Assert.Equal(new[] { "Feld...", "Alle", "Aktiv", "Art" }, entity.SelectionValues.Take(4).Select(x => x.Text));
            Assert.Contains(entity.SelectionValues, x => Equals(x.Value, "CustomerId"));
            EntityField maxResult = find.Fields.Single(x => x.Name == "MaxResult");
            // The seven row limits the form offers.
            Assert.Equal(new object[] { 50, 100, 300, 500, 1000, 1500, 2000 }, maxResult.SelectionValues.Select(x => x.Value));

            // The = of a pattern matches names containing mit, so both Goldsmith and Smith are
            // found.
            find.Conditions[0].Conditions = "Name = mit";
            manager.FindFactory.GetFindResult(find);
            Assert.Equal(new[] { "Goldsmith", "Smith" }, find.Results.Single().Items.Select(x => ((Customer)x).Name).OrderBy(x => x));
        }

        [Fact]
        public void PatternsBecomeTypedClauses()
        {
            ExampleManager manager = Seed();
            // A bare word searches all fields; a bare number finds only Jones, the only one with 7
            // visits.
            Assert.Equal(new[] { "Goldsmith", "Smith" }, Find(manager, "smith"));
            Assert.Equal(new[] { "Jones" }, Find(manager, "7"));
            // == compares exactly, so Goldsmith is left out.
            Assert.Equal(new[] { "Smith" }, Find(manager, "Name == Smith"));
            Assert.Equal(new[] { "Jones" }, Find(manager, "Visits > 3"));
            // A date alone matches Smith although his birthday has a time of day.
            Assert.Equal(new[] { "Smith" }, Find(manager, "Birthday = 1990-05-01"));
            Assert.Equal(new[] { "Jones" }, Find(manager, "Active = nein"));
            // AND binds tighter than OR: Smith matches City = Graz, Jones matches Visits = 7 and a
            // name containing on; with x instead of on only Smith is left.
            Assert.Equal(new[] { "Jones", "Smith" }, Find(manager, "City = Graz OR Visits = 7 AND Name = on"));
            Assert.Equal(new[] { "Smith" }, Find(manager, "City = Graz OR Visits = 7 AND Name = x"));
            // After SQL: the text goes in as the clause itself.
            Assert.Equal(new[] { "Goldsmith" }, Find(manager, "SQL: City = 'Wien'"));
            Assert.Empty(Find(manager, "Name = nobody"));
        }

        [Fact]
        public void ValuePairsAndOptionsNarrowTheResult()
        {
            ExampleManager manager = Seed();
            // A pair key is field;operator, e.g. City;IS with NULL; Amount >= 10 alone would also
            // keep Smith.
            Assert.Equal(new[] { "Jones" }, Find(manager, null, "City;IS", "NULL", "Amount;>=", 10));
            Assert.Equal(new[] { "Smith" }, Find(manager, "", "Amount;>=", 100, "City;IS", "NOT NULL"));
            // The date is given in the /Date(...)/ text form, and only Smith's birthday lies
            // before it.
            Assert.Equal(new[] { "Smith" }, Find(manager, null, "Birthday;<", "/Date(946684800000)/"));
            Assert.Single(Find(manager, "smith", "MaxResult", 1));

            Find assigned = manager.FindFactory.GetFindPool("Customer");
            ValuePairSortedList pairs = assigned.Conditions[0].ValuePairs;
            pairs.Assign("Amount;>=", 100m);
            pairs.Assign("Amount;>=", 10m);
            pairs.Assign("Birthday;<", new DateTime(1980, 1, 1));
            // The result is consistent with a later Assign replacing the earlier value of its key:
            // with Birthday < 1980 no seeded row would match.
            pairs.Assign("Birthday;<", new DateTime(2000, 1, 1));
            // Assign returns the entry; an int value gets the Number data type.
            Assert.Equal(DataTypes.Number, pairs.Assign("Visits;<", 5).DataType);
            manager.FindFactory.GetFindResult(assigned);
            Assert.Equal(new[] { "Smith" }, assigned.Results.Single().Items.Select(x => ((Customer)x).Name));

            Find find = manager.FindFactory.GetFindPool("Customer");
            find.Conditions[0].Conditions = "Smith";
            // A Cascading false pair loads every found entity on its own.
            find.Conditions[0].Add("Cascading", false);
            manager.FindFactory.GetFindResult(find);
            Assert.All(find.Results.Single().Items, x => Assert.True(x.ResultInfo.EntityOnly));
        }

        [Fact]
        public void PatternParserSplitsClauses()
        {
            // One word becomes a clause on the ALL field, opened by WHERE, and several words stay
            // one value.
            FindClause all = new FindClauseList("Smith").Single();
            Assert.Equal("ALL", all.FieldName);
            Assert.Equal("WHERE", all.LeftOperand);
            Assert.Equal("Smith Graz", new FindClauseList("Smith Graz").Single().Value);

            // Quotes keep the space inside Le Smith; the parentheses and OR end up in the left and
            // right operands.
            FindClauseList list = new FindClauseList("(Name = 'Le Smith' OR City <> Graz)");
            Assert.Equal(new[] { "Name", "City" }, list.Select(x => x.FieldName));
            Assert.Equal(new[] { "Le Smith", "Graz" }, list.Select(x => x.Value));
            Assert.Equal(new[] { "=", "<>" }, list.Select(x => x.Operator));
            Assert.Equal(" WHERE (", list[0].LeftOperand);
            Assert.Equal(" OR", list[1].LeftOperand);
            Assert.Equal(" )", list[1].RightOperand);
        }

        [Fact]
        public void PoolOfSeveralEntitiesAnswersOneResultEach()
        {
            ExampleManager manager = Seed();
            Find find = manager.FindFactory.GetFindPool("People");
            // The People pool holds one condition per entity, Customer first, then AppUser.
            Assert.Equal(new[] { "Customer", "AppUser" }, find.Conditions.Select(x => x.EntityName));
            find.Conditions[0].Conditions = "Name = Jones";
            find.Conditions[1].Conditions = "LoginName = adm";
            // NoMerge gives one result per condition, in condition order; adm matches admin
            // because = matches contained text.
            find.NoMerge = true;
            manager.FindFactory.GetFindResult(find);
            Assert.Equal(new[] { "Jones", "admin" }, find.Results.Select(x => x.Items.Single().VTitle));

            // The merged select needs SQL Server; its ORDER BY comes from the second entity alone here.
            Find merged = manager.FindFactory.GetFindPool("People");
            merged.Conditions[0].Conditions = "Name = Jones";
            merged.Conditions[1].Conditions = "SQL: LoginName = 'admin' ORDER BY LoginName";
            // The merged select is expected to fail on this database.
            Assert.ThrowsAny<Exception>(() => manager.FindFactory.GetFindResult(merged));
            // Where2 is private to FindResult, so it is read by reflection on the first result.
            SqlWhereClause where = (SqlWhereClause)typeof(FindResult).GetField("Where2", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(merged.Results[0]);
            Assert.EndsWith("ORDER BY LoginName", where.Clause.TrimEnd());
        }
    }
}
