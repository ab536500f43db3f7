/*
 * Covers the providers that describe entities to a client: field lists for each reason and locale,
 * helpers on a single field, validation, entity menus, and helpers that create, clone, assign and
 * look up entities by name. Reasons are comma-separated words, and the German locale changes
 * titles and texts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Example;
using Xunit;

namespace Zalvalin.Frame.Tests
{
    public class ProviderTests
    {
        [Fact]
        public void FieldsDescribeTheEntityForEachReason()
        {
            ExampleManager manager = TestDatabase.NewManager();
            EntityFieldProvider provider = new EntityFieldProvider(manager);
            Customer customer = TestDatabase.NewCustomer(manager, "Smith", "Graz");

            // For "edit", the fields come in declared order, FieldOrder counts from 0, and the id
            // column is not included.
            EntityFieldList edit = provider.GetEntityMembers("Customer", customer, "edit");
            Assert.Equal(new[] { "Name", "City", "Amount", "Visits", "Birthday", "Active", "Kind", "Note", "CreationDate", "Contact" }, edit.Select(x => x.Name));
            Assert.Equal(Enumerable.Range(0, 10), edit.Select(x => x.FieldOrder));
            EntityField kind = edit.Single(x => x.Name == "Kind");
            Assert.Equal(EditType.ComboBox, kind.EditType);
            // The Kind combo puts a null entry, shown as "-", ahead of the two enum values.
            Assert.Equal(new object[] { null, 1, 0 }, kind.SelectionValues.Select(x => x.Value));
            Assert.Equal(2, edit.Single(x => x.Name == "Amount").Decimals);
            Assert.True(edit.Single(x => x.Name == "CreationDate").ReadOnly);
            Assert.Equal("Customer", edit.Single(x => x.Name == "City").FieldGroup);

            // A "find" list can be built without an entity; it includes the id as read-only and
            // leaves out Contact.
            EntityFieldList find = provider.GetEntityMembers("Customer", null, "find");
            EntityField id = find.Single(x => x.Name == "CustomerId");
            Assert.True(id.ReadOnly);
            Assert.DoesNotContain(find, x => x.Name == "Contact");

            manager.Locale = "de";
            // The nogroup word clears FieldGroup on every field, while printdetail still yields
            // the translated titles.
            EntityFieldList german = provider.GetEntityMembers("Customer", customer, "printdetail,nogroup");
            Assert.Equal("Ort", german.Single(x => x.Name == "City").Title);
            Assert.Equal(new[] { "-", "Firma", "Privat" }, german.Single(x => x.Name == "Kind").SelectionValues.Select(x => x.Text));
            Assert.All(german, x => Assert.Null(x.FieldGroup));

            // Dump and Restore round-trip a field list, and the restored Kind field still holds
            // its three choices, which Count reports.
            EntityFieldList restored = EntityFieldList.Restore(edit.Dump());
            Assert.Equal(edit.Select(x => x.Name + x.EditType + x.FieldOrder), restored.Select(x => x.Name + x.EditType + x.FieldOrder));
            Assert.Equal(3, restored.Single(x => x.Name == "Kind").Count);
        }

        [Fact]
        public void FieldHelpersBuildChoices()
        {
            EntityField field = new EntityField { Name = "Kind" };
            // Both calls return the same object, so Add can be chained.
            Assert.Same(field.Add("One", 1), field.Add("Uno", "1", true));
            field.MakeCombo();
            // Calling MakeCombo twice still leaves a single "-" entry, placed here after the
            // existing choice.
            field.MakeCombo();
            Assert.Equal(new[] { "One", "-" }, field.SelectionValues.Select(x => x.Text));
            // Hide makes the field both invisible and read-only.
            field.Hide();
            Assert.False(field.Visible);
            Assert.True(field.ReadOnly);
            Assert.True(new EntityField { TypeCode = TypeCode.Double }.IsNumeric);
            Assert.False(new EntityField { TypeCode = TypeCode.Byte }.IsNumeric);
            Assert.Equal(typeof(ulong), new EntityField { TypeCode = TypeCode.UInt64 }.GetValueType());
            Assert.Equal(0L, new EntityField { TypeCode = TypeCode.Int64 }.GetDefaultValue());
        }

        [Fact]
        public void ValidationReturnsFieldsOrStopsAtTheVeto()
        {
            ExampleManager manager = TestDatabase.NewManager();
            // With a null reason, validation runs as "validate,edit"; an entity that passes comes
            // back with its field list.
            ValidationResult valid = EntityProvider.ValidateEntity(manager, TestDatabase.NewCustomer(manager, "Smith", null), null);
            Assert.Equal("validate,edit", valid.Reason);
            Assert.Contains(valid.Fields, x => x.Name == "Name");
            Assert.True(valid.ResultInfo.IsValid);

            manager.Locale = "de";
            // A customer without a name fails under "save"; the result then carries no fields, and
            // its message is in the manager's locale.
            ValidationResult refused = EntityProvider.ValidateEntity(manager, TestDatabase.NewCustomer(manager, null, null), "save");
            Assert.Equal("save,edit", refused.Reason);
            Assert.Null(refused.Fields);
            Assert.Equal(ResultState.Failure, refused.ResultInfo.ResultState);
            Assert.Equal("Name fehlt", refused.ResultInfo.Details);
            // A Verify with a lower state leaves an existing Failure in place.
            refused.ResultInfo.Verify(false, "Checked", ResultState.Info);
            Assert.Equal(ResultState.Failure, refused.ResultInfo.ResultState);
        }

        [Fact]
        public void MenusListTheFactoryEntriesOrAPlaceholder()
        {
            ExampleManager manager = TestDatabase.NewManager();
            EntityMenuProvider provider = new EntityMenuProvider(manager);
            Customer smith = manager.CustomerFactory.SaveEntity(TestDatabase.NewCustomer(manager, "Smith", null));

            // A saved customer in a list gets edit and delete entries, each tagged with the entity
            // name.
            IMenu menu = provider.GetEntityMenu("Customer", smith, "list");
            Assert.Equal(new[] { "edit", "delete" }, menu.Items.Select(x => x.Command));
            Assert.All(menu.Items, x => Assert.Equal("Customer", x.MenuEntityName));

            manager.Locale = "de";
            // Without an entity, the list menu holds one placeholder with a localized title and no
            // command, while the edit menu stays empty.
            IMenu empty = provider.GetEntityMenu("Customer", null, "list");
            Assert.Equal("Keine Aktion - Kunde", empty.Items.Single().Title);
            Assert.Null(empty.Items.Single().Command);
            Assert.Empty(provider.GetEntityMenu("Customer", null, "edit").Items);
            // An unsaved customer gets only the edit entry and no delete.
            Assert.Equal("Bearbeiten", provider.GetEntityMenu("Customer", TestDatabase.NewCustomer(manager, "New", null), "list").Items.Single().Title);
            // An unknown entity name makes the menu provider throw, whereas GetEntity below
            // returns null for one.
            Assert.ThrowsAny<Exception>(() => provider.GetEntityMenu("Nobody", null, "list"));
        }

        [Fact]
        public void EntityHelpersWorkByName()
        {
            ExampleManager manager = TestDatabase.NewManager();
            Customer parent = manager.CustomerFactory.SaveEntity(TestDatabase.NewCustomer(manager, "Parent", "Graz"));

            // Creating by name with a parent sets both the Parent reference and ParentId, and the
            // new customer starts active.
            Customer child = (Customer)EntityProvider.CreateEntity(manager, "Customer", parent);
            Assert.Same(parent, child.Parent);
            Assert.Equal(parent.CustomerId, child.ParentId);
            Assert.True(child.Active);

            // The clone is a separate entity in the New state that carries the source's values.
            Customer clone = (Customer)EntityProvider.CloneEntity(manager, parent);
            Assert.NotSame(parent, clone);
            Assert.Equal("Graz", clone.City);
            Assert.Equal(EntityState.New, clone.EntityState);
            Assert.Single(new HashSet<WebEntity>(new[] { clone, clone }, new WebEntityComparer()));

            Customer target = manager.CustomerFactory.CreateEntity();
            target.Name = "Target";
            // AssignEntity copies values from the parent, but the target keeps its own Name.
            EntityProvider.AssignEntity(manager, target, parent);
            Assert.Equal("Target", target.Name);
            Assert.Equal("Graz", target.City);

            Customer orphan = TestDatabase.NewCustomer(manager, "Orphan", null);
            EntityProvider.AssignParentEntity(manager, orphan, parent);
            Assert.Equal(parent.CustomerId, orphan.ParentId);

            Assert.Equal("Parent", ((Customer)EntityProvider.GetEntity(manager, "Customer", parent.CustomerId.Value)).Name);
            Assert.Null(EntityProvider.GetEntity(manager, "Nobody", 1));

            VisualItemList children = new VisualItemList();
            children.Add(child);
            parent.VItems = children;
            // GetSubEntities hands back the very VItems list that was set on the entity.
            Assert.Same(children, EntityProvider.GetSubEntities(manager, parent, "list"));
        }
    }
}
