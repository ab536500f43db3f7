/*
 * Defines the Customer entity with nullable typed properties over its named values, its list type,
 * and the factory that maps it to the Customer table and shapes creation, edit form, menu and
 * validation. CreateEntity wires each new entity to the manager's handlers. On creation,
 * OnCreateEntityAuto links a child to a Customer parent and OnCreateEntity defaults Active to
 * true. OnValidate fails when the name is blank, and the menu offers Delete only for an up-to-date
 * item.
 */
using System;
using System.Runtime.Serialization;
using Zalvalin.Frame;

namespace Example
{
    public enum CustomerKind
    {
        /// <summary>
        /// These numbers are what Kind stores, since the property writes the enum as an int?.
        /// </summary>
        Private = 0,
        Business = 1
    }

    /// <summary>
    /// A row of the Customer table; each property reads and writes the entity's value of that name.
    /// </summary>
    [DataContract]
    public class Customer : WebEntity
    {
        public override string EntityName { get { return "Customer"; } set { } }
        public override string VTitle { get { return Name; } set { } }
        public override IVisualItemList VItems { get { return _VItems; } set { _VItems = value; } }

        [DataMember] public long? CustomerId { get { return Get<long>("CustomerId"); } set { this["CustomerId"] = value; } }
        [DataMember] public long? ParentId { get { return Get<long>("ParentId"); } set { this["ParentId"] = value; } }
        [DataMember] public string Name { get { return (string)this["Name"]; } set { this["Name"] = value; } }
        [DataMember] public string City { get { return (string)this["City"]; } set { this["City"] = value; } }
        [DataMember] public decimal? Amount { get { return Get<decimal>("Amount"); } set { this["Amount"] = value; } }
        [DataMember] public int? Visits { get { return Get<int>("Visits"); } set { this["Visits"] = value; } }
        [DataMember] public DateTime? Birthday { get { return Get<DateTime>("Birthday"); } set { this["Birthday"] = value; } }
        [DataMember] public bool? Active { get { return Get<bool>("Active"); } set { this["Active"] = value; } }
        /// <summary>
        /// Kind is kept as an int and cast back on reading, so a stored 2 would come out as
        /// (CustomerKind)2, which has no named member.
        /// </summary>
        [DataMember] public CustomerKind? Kind { get { return (CustomerKind?)Get<int>("Kind"); } set { this["Kind"] = (int?)value; } }
        [DataMember] public string Note { get { return (string)this["Note"]; } set { this["Note"] = value; } }
        [DataMember] public DateTime? CreationDate { get { return Get<DateTime>("CreationDate"); } set { this["CreationDate"] = value; } }

        /// <summary>
        /// The parent customer in memory, as the factory hands it in on creation.
        /// </summary>
        public Customer Parent { get; set; }

        /// <summary>
        /// Gives null for a missing value and otherwise converts whatever is stored with
        /// Convert.ChangeType. A stored Int32 5 read through Get&lt;long&gt; gives 5L. A value that
        /// cannot convert, such as a non-numeric string read as int, makes ChangeType throw.
        /// </summary>
        private T? Get<T>(string key) where T : struct
        {
            object value = this[key];
            return value == null ? (T?)null : (T)Convert.ChangeType(value, typeof(T));
        }
    }

    [DataContract]
    public class CustomerList : WebEntityList<Customer>
    {
        public override string EntityName { get { return "Customer"; } set { } }
    }

    public class CustomerFactory : WebEntityFactory<Customer, CustomerList>
    {
        public CustomerFactory(EntityManager manager) : base(manager)
        {
            TableName = "Customer";
            Fields = new[] { "CustomerId" };
            Properties.Add("CustomerId", "Int64", "CustomerId", "INTEGER", null, null);
            Properties.Add("ParentId", "Int64", "ParentId", "INTEGER", null, null);
            Properties.Add("Name", "String", "Name", "VARCHAR", "Customer", null);
            Properties.Add("City", "String", "City", "VARCHAR", "Customer", null);
            Properties.Add("Amount", "Decimal", "Amount", "DECIMAL", "Account", null);
            Properties.Add("Visits", "Int32", "Visits", "INT", "Account", null);
            Properties.Add("Birthday", "DateTime", "Birthday", "DATETIME", "Customer", null);
            Properties.Add("Active", "Boolean", "Active", "BIT", "Account", null);
            Properties.Add("Kind", "Int32", "Kind", "INT", "Account", null);
            Properties.Add("Note", "String", "Note", "TEXT", null, null);
            Properties.Add("CreationDate", "DateTime", "CreationDate", "DATETIME", null, null);
        }

        /// <summary>
        /// Hands the entity its manager and the manager's change handlers.
        /// </summary>
        public override Customer CreateEntity()
        {
            Customer entity = new Customer();
            entity.AquireEntityManager += Manager.AquireEntityManager;
            entity.PropertyChanging += Manager.WebEntity_PropertyChanging;
            entity.PropertyChanged += Manager.WebEntity_PropertyChanged;
            return entity;
        }

        public override void OnCreateEntityAuto(Customer item, WebEntity parent)
        {
            // Only a Customer parent is linked; any other parent, or null, leaves Parent and
            // ParentId unset.
            Customer customer = parent as Customer;
            if (customer == null) return;
            item.Parent = customer;
            // ParentId copies the parent's CustomerId, which may itself still be null.
            item.ParentId = customer.CustomerId;
        }

        public override void OnCreateEntity(Customer item, WebEntity parent)
        {
            // Only a null Active is defaulted, so a false set before this point is kept.
            if (item.Active == null) item.Active = true;
        }

        /// <summary>
        /// The contact line is a field of the edit form that the table does not hold.
        /// </summary>
        public override EntityFieldList GetUserEntityMembers(WebEntity entity, string reason)
        {
            EntityFieldList fields = base.GetUserEntityMembers(entity, reason);
            // Contact is appended to whatever the base list returns, on every call, with no check
            // for an existing entry of that name.
            fields.Add(new EntityField { Name = "Contact", FieldName = "Contact", TypeCode = TypeCode.String, EditType = EditType.String });
            return fields;
        }

        public override void OnGetMenuList(IMenu menu, string entityName, Customer item, string reason)
        {
            // Without an item the menu stays empty.
            if (item == null) return;
            menu.Add("Edit", "edit", "item_edit");
            // Edit is offered for every item, and Delete only when UpToDate is true.
            if (item.UpToDate) menu.Add("Delete", "delete", "item_delete");
        }

        /// <summary>
        /// A customer needs a name.
        /// </summary>
        public override bool OnValidate(ValidationResult result, Customer item)
        {
            // The condition is false for a null, empty or whitespace-only name; in that case
            // Verify is given the translated message and Failure as the state.
            item.ResultInfo.Verify(!string.IsNullOrWhiteSpace(item.Name), Manager.Translate("Name is required"), ResultState.Failure);
            result.ResultInfo = item.ResultInfo;
            // Any state other than Failure counts as valid.
            return item.ResultInfo.ResultState != ResultState.Failure;
        }
    }
}
