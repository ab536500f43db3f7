/*
 * Describes entity properties as serializable field metadata for editing forms and builds that
 * metadata by reflection. EntityFieldProvider resolves the entity type by name, walks its members,
 * and maps each member's TypeCode to an EditType. Enum members are filled as combo choices. When
 * the manager yields a value under the entity name plus "Factory", that object can veto or adjust
 * each field through DesignEntityField and can append its own fields. The result is sorted by
 * FieldOrder, optionally stripped of groups, and then handed to the manager for translation.
 * EntityField keeps its choices in a SelectionValueList.
 */
using Zalvalin.Basics;
using System;
using System.Linq;
using System.Runtime.Serialization;
using System.Collections.Generic;

namespace Zalvalin.Frame
{
    [DataContract()]
    public class EntityField
    {
        [DataMember()]
        public string Name;
        [DataMember()]
        public string Title
        {
            get
            {
                // On the first read Title falls back to Name and keeps that value, so a later
                // change to Name no longer reaches Title; assigning null restores the fallback for
                // the next read.
                if (_Title == null) _Title = Name;
                return _Title;
            }
            set { _Title = value; }
        }
        private string _Title = null;
        private string _GroupTitle = null;
        [DataMember()]
        public string GroupTitle
        {
            get
            {
                // Works like Title but falls back to FieldGroup, and the same caching applies.
                if (_GroupTitle == null) _GroupTitle = FieldGroup;
                return _GroupTitle;
            }
            set { _GroupTitle = value; }
        }
        [DataMember()]
        public string FieldGroup;
        [DataMember()]
        public string PlaceHolder { get; set; }
        [DataMember()]
        public string HelpText { get; set; }

        [DataMember()]
        public string TypeName = "String";
        [DataMember()]
        public TypeCode TypeCode = TypeCode.String;
        [DataMember()]
        public EditType EditType = EditType.String;

        [DataMember()]
        public string EditTypeName
        {
            get
            {
                // An explicitly assigned name wins; otherwise the name of the current EditType is
                // returned uncached, so it follows later EditType changes.
                if (_EditTypeName != null) return _EditTypeName;
                return EditType.ToString(); }
            set { _EditTypeName = value; }
        }

        private string _EditTypeName = null;
        [DataMember()]
        public int Decimals = 0;
        [DataMember()]
        public bool ReadOnly = false;
        [DataMember()]
        public bool Visible = true;
        [DataMember()]
        public bool? NotNull = null;
        [DataMember()]
        public bool? InvalidValue = null;
        [DataMember()]
        public int FieldOrder = 0;
        [DataMember()]
        public string MetaData = null;

        [DataMember()]
        public SelectionValueList SelectionValues;
        /// <summary>
        /// The number of choices, or 0 while SelectionValues has never been created.
        /// </summary>
        public int Count { get { return SelectionValues == null ? 0 : SelectionValues.Count; } }

        [IgnoreDataMember()]
        public string FieldName;
        [IgnoreDataMember()]
        public string FieldType;
        [IgnoreDataMember()]
        public SearchType SearchType { get; set; } = SearchType.None;
        [IgnoreDataMember()]
        public string ForeignProperty;
        [IgnoreDataMember()]
        public string FieldEntityName;
        [IgnoreDataMember()]
        public string Namespace;

        [IgnoreDataMember()]
        public bool IsNumeric
        {
            get
            {
                // True for Decimal, Int16, Int32, Int64 and Single, and through the separate
                // clause for Double; Byte, SByte and the unsigned codes give false.
                return !(TypeCode != TypeCode.Decimal && TypeCode != TypeCode.Int16 && TypeCode != TypeCode.Int32 && TypeCode != TypeCode.Int64 && TypeCode != TypeCode.Single) || TypeCode == TypeCode.Double;
            }
        }

        /// <summary>
        /// The list is created on first use. With verify set, values are compared by their string
        /// form, so 5 and "5" match, and a null value matches "" because both convert to an empty
        /// string; the existing item is returned unchanged, keeping its old text.
        /// </summary>
        public SelectionValue Add(string text, object value, bool verify = false)
        {
            if (SelectionValues == null) SelectionValues = new SelectionValueList();
            if (verify)
            {
                foreach (var item in SelectionValues)
                {
                    if (Convert.ToString(item.Value) == Convert.ToString(value)) return item;
                }
            }
            return SelectionValues.Add(text, value);
        }

        public SelectionValue Add(IVisualItem item)
        {
            // Appends unconditionally, with VTitle as the text and VItemId as the value; no
            // duplicate check is made.
            return Add(item.VTitle, item.VItemId);
        }

        public void Hide()
        {
            // A hidden field is also made read-only, so it cannot be edited while out of view.
            Visible = false;
            ReadOnly = true;
        }

        public void MakeVisibleReadonly()
        {
            Visible = true;
            ReadOnly = true;
        }

        /// <summary>
        /// Turns the field into a visible, editable combo box. A "-" entry with a null value comes
        /// first, followed by each item's id. Nothing here guards against repeats, so calling this
        /// twice appends every entry again. Unlike MakeList, items must not be null.
        /// </summary>
        public void MakeCombo(IEnumerable<IVisualItem> items, bool emptyEntry = true)
        {
            EditType = EditType.ComboBox;
            Visible = true;
            ReadOnly = false;
            if (emptyEntry) Add("-", null);
            foreach (var item in items)
            {
                Add(item.VTitle, item.VItemId);
            }
            // Guarantees a list even when emptyEntry is false and items is empty.
            if (SelectionValues == null) SelectionValues = new SelectionValueList();
        }

        public void MakeCombo(bool emptyEntry = true)
        {
            // Returning early when the field is already a combo with a list keeps repeated calls
            // from adding a second "-" entry; the enum branch of GetEntityMembers relies on the
            // list existing after this call.
            if (EditType == EditType.ComboBox && SelectionValues != null) return;
            EditType = EditType.ComboBox;
            Visible = true;
            ReadOnly = false;
            if (emptyEntry) Add("-", null);
            if (SelectionValues == null) SelectionValues = new SelectionValueList();
        }

        /// <summary>
        /// Like MakeCombo, but each value is a new VisualItem built from the item rather than its
        /// id. A null items argument just leaves the list with at most the "-" entry.
        /// </summary>
        public void MakeList(IEnumerable<IVisualItem> items, bool emptyEntry = true)
        {
            EditType = EditType.List;
            Visible = true;
            ReadOnly = false;
            if (emptyEntry) Add("-", null);
            if (items != null)
            {
                foreach (var item in items)
                {
                    Add(item.VTitle, new VisualItem(item));
                }
            }
            if (SelectionValues == null) SelectionValues = new SelectionValueList();
        }

        public void MakeList2(IEnumerable<IVisualItem> items, bool emptyEntry = true)
        {
            EditType = EditType.List;
            Visible = true;
            ReadOnly = false;
            if (emptyEntry) Add("-", null);
            if (items != null)
            {
                foreach (var item in items)
                {
                    // Unlike MakeList, the item itself is stored as the value, not a VisualItem
                    // built from it.
                    Add(item.VTitle, item);
                }
            }
            if (SelectionValues == null) SelectionValues = new SelectionValueList();
        }

        public void MakeMemo()
        {
            // Only the edit type changes; Visible and ReadOnly keep whatever they were.
            EditType = EditType.Memo;
            if (SelectionValues == null) SelectionValues = new SelectionValueList();
        }

        public Type GetValueType()
        {
            // Maps the TypeCode to its CLR type; Empty, Object and DBNull fall through to string.
            switch (TypeCode)
            {
                case TypeCode.Boolean:
                    return typeof(bool);
                case TypeCode.Byte:
                    return typeof(byte);
                case TypeCode.Char:
                    return typeof(char);
                case TypeCode.DateTime:
                    return typeof(DateTime);
                case TypeCode.Decimal:
                    return typeof(decimal);
                case TypeCode.Double:
                    return typeof(double);
                case TypeCode.Int16:
                    return typeof(Int16);
                case TypeCode.Int32:
                    return typeof(Int32);
                case TypeCode.Int64:
                    return typeof(Int64);
                case TypeCode.SByte:
                    return typeof(SByte);
                case TypeCode.Single:
                    return typeof(float);
                case TypeCode.String:
                    return typeof(string);
                case TypeCode.UInt16:
                    return typeof(UInt16);
                case TypeCode.UInt32:
                    return typeof(UInt32);
                case TypeCode.UInt64:
                    return typeof(UInt64);

            }
            return typeof(string);
        }

        public object GetDefaultValue()
        {
            // Signed integers, Byte, Decimal, Single and Double give a zero of their own type,
            // Boolean gives false, and DateTime gives DateTime.MinValue. Every other code,
            // including Char, SByte and the unsigned ones, yields an empty string.
            switch (TypeCode)
            {
                case TypeCode.Int64:
                    return Convert.ToInt64(0);
                case TypeCode.Byte:
                    return Convert.ToByte(0);
                case TypeCode.Boolean:
                    return Convert.ToBoolean(0);
                case TypeCode.DateTime:
                    return DateTime.MinValue;
                case TypeCode.Decimal:
                    return Convert.ToDecimal(0);
                case TypeCode.Single:
                    return Convert.ToSingle(0);
                case TypeCode.Double:
                    return Convert.ToDouble(0);
                case TypeCode.Int32:
                    return Convert.ToInt32(0);
                case TypeCode.Int16:
                    return Convert.ToInt16(0);
                default:
                    return "";
            }
        }
    }

    /// <summary>
    /// Round-trips a field list as XML through XmlUtil; Restore casts the result, so the XML must
    /// describe an EntityFieldList.
    /// </summary>
    [CollectionDataContract()]
    public class EntityFieldList : List<EntityField>
    {
        public static EntityFieldList Restore(string xml)
        {
            return (EntityFieldList)XmlUtil.Restore(typeof(EntityFieldList), xml);
        }
        public string Dump()
        {
            return XmlUtil.Dump(this);
        }
    }

    /// <summary>
    /// Keyed by field name, so Values come out in field-name order. The inherited SortedList.Add
    /// throws ArgumentException when the same fieldName is added twice.
    /// </summary>
    public class EntityFieldSortedList : SortedList<string, EntityField>
    {
        public void Add(string propName, string propType, string fieldName, string fieldType, string fieldGroup, string foreignProperty)
        {
            // Only naming and grouping data is filled in; TypeCode and EditType keep their String
            // defaults whatever propType says.
            var item = new EntityField()
            {
                Name = propName,
                TypeName = propType,
                FieldType = fieldType,
                FieldName = fieldName,
                FieldGroup = fieldGroup,
                ForeignProperty = foreignProperty
            };
            Add(fieldName, item);
        }

        public EntityField FindProperty(string propName)
        {
            // This is a linear scan comparing with Zeichen.Eq. It returns the first match in key
            // order, or null when nothing matches.
            foreach (var item in Values)
            {
                if (Zeichen.Eq(propName, item.Name)) return item;
            }
            return null;
        }

        public EntityField FindPropertyVaiFieldName(string fieldName)
        {
            // This also scans every value with Zeichen.Eq instead of a key lookup, although the
            // keys are field names as well.
            foreach (var item in Values)
            {
                if (Zeichen.Eq(fieldName, item.FieldName)) return item;
            }
            return null;
        }
    }

    public class EntityFieldsList : SortedList<string, EntityFieldList>
    {
    }

    /// <summary>
    /// Holds one choice, with Text shown and Value stored. ToString gives, for example, Text "Red"
    /// with Value 2 as "Red [2]", and "Red []" for a null Value.
    /// </summary>
    public class SelectionValue
    {
        public string Text;
        public object Value;
        public string Title;
        public string StyleName;

        public SelectionValue() { }

        public SelectionValue(string text, object value)
        {
            Text = text;
            Value = value;
        }

        public override string ToString()
        {
            return Text + " [" + Convert.ToString(Value) + "]";
        }
    }

    public class SelectionValueList : List<SelectionValue>
    {
        /// <summary>
        /// Appends without checking for duplicates and returns the new item, so callers can still
        /// set Title or StyleName.
        /// </summary>
        public SelectionValue Add(string text, object value)
        {
            var item = new SelectionValue();
            item.Text = text;
            item.Value = value;
            Add(item);
            return item;
        }

        public void SortByText()
        {
            // Sorts case-insensitively in the current culture, with null entries first.
            Sort(new SelectionValueComparer());
        }
    }

    /// <summary>
    /// Attributes below each carry one value set through their constructor for marking entity
    /// members.
    /// </summary>
    public class TypeNameAttribute : Attribute
    {
        public string TypeName;
        public TypeNameAttribute(string typeName)
        {
            TypeName = typeName;
        }
    }
    public class FieldNameAttribute : Attribute
    {
        public string FieldName;
        public FieldNameAttribute(string fieldName)
        {
            FieldName = fieldName;
        }
    }
    public class FieldTypeNameAttribute : Attribute
    {
        public string TypeName;
        public FieldTypeNameAttribute(string typeName)
        {
            TypeName = typeName;
        }
    }
    public class FieldGroupAttribute : Attribute
    {
        public string GroupName;
        public FieldGroupAttribute(string groupName)
        {
            GroupName = groupName;
        }
    }

    public class ForeignEntityAttribute : Attribute
    {
        public string ForeignEntity;
        public ForeignEntityAttribute(string foreignEntity)
        {
            ForeignEntity = foreignEntity;
        }
    }

    public class FieldOrderAttribute : Attribute
    {
        public int FieldOrder;
        public FieldOrderAttribute(int fieldOrder)
        {
            FieldOrder = fieldOrder;
        }
    }

    [DataContract()]
    public class EntityFieldProvider
    {
        private EntityManager Manager;
        /// <summary>
        /// A single shared comparer instance, used to sort every field list this provider builds.
        /// </summary>
        public static EntityFieldOrderComparer OrderComparer = new EntityFieldOrderComparer();

        public EntityFieldProvider(EntityManager manager)
        {
            // The manager is required because type resolution, factory lookup and translation all
            // go through it.
            Ensure.IsNotNull(manager, "Manager could not be null");
            Manager = manager;
        }

        public EntityFieldList GetEntityMembers(string entityName, WebEntity entity, string reason)
        {
            var fields = new EntityFieldList();

            Type type = ResolveType(Manager, entityName);
            // Any failure to obtain a factory is swallowed and leaves factory null. In that case
            // no DataMember filtering is done, DesignEntityField is never called, and no user
            // fields are added.
            object factory = null;
            try
            {
                factory = TypeUtil.GetValue(Manager, entityName + "Factory");
            }
            catch { }
            var members = TypeUtil.GetMembers(type);
            foreach (var member in members.Values)
            {
                // Bookkeeping members and any member named like a field of IVisualItem are never
                // offered as editable fields.
                if (Zeichen.Eq(member.Name, "EntityState") || Zeichen.Eq(member.Name, "UpToDate")) continue;
                if (IsVisualField(member.Name)) continue;
                if (factory != null)
                {
                    // When a factory exists, only members marked with DataMember or EnumMember are
                    // kept.
                    var attrs = member.GetCustomAttributes(typeof(DataMemberAttribute), false);
                    if (attrs.Count() == 0)
                    {
                        attrs = member.GetCustomAttributes(typeof(EnumMemberAttribute), false);
                        if (attrs.Count() == 0)
                            continue;
                    }
                }
                var memberType = MembersList.GetMemberType(member);
                var genType = memberType.GetGenericArguments();
                // A single generic argument is unwrapped, so int? is described as Int32 and its
                // edit type is Number.
                if (genType.Length == 1) memberType = genType[0];

                var typeCode = TypeUtil.GetTypeCode(memberType);
                var field = new EntityField();
                field.FieldEntityName = entityName;
                field.Namespace = type.Namespace;
                field.Name = member.Name;
                field.TypeName = typeCode.ToString();
                field.TypeCode = typeCode;
                field.EditType = GetEditType(typeCode, member.Name);
                // The order is the count of fields accepted so far. A field later vetoed at
                // DesignEntityField is not added, so the next accepted field takes the same
                // number.
                field.FieldOrder = fields.Count;
                if (memberType.IsEnum)
                {
                    // MakeCombo adds the "-" entry, and each enum value follows as its translated
                    // name, using the enum type name as the category. The value is stored as an
                    // int. Because the sort runs over the whole list, the "-" entry is ordered by
                    // text along with the rest rather than kept first.
                    field.MakeCombo(true);
                    foreach (var onEnum in Enum.GetValues(memberType))
                    {
                        field.Add(Manager.Translate(onEnum.ToString(), memberType.Name), Convert.ToInt32(onEnum));
                    }
                    field.SelectionValues.Sort(new SelectionValueComparer());
                }
                if (typeCode == TypeCode.Decimal || typeCode == TypeCode.Double || typeCode == TypeCode.Single)
                {
                    // Floating and decimal fields default to two decimal places, for example
                    // Double.
                    field.Decimals = 2;
                }
                if (Zeichen.Eq(member.Name, "CreationDate") || Zeichen.Eq(member.Name, "ModificationDate"))
                {
                    // These two audit columns are shown but can't be edited.
                    field.ReadOnly = true;
                }
                if (factory != null)
                {
                    // The factory receives the prepared field together with entity and reason, and
                    // may change it; returning false drops it.
                    if (!(bool)TypeUtil.Invoke(factory, "DesignEntityField", field, entity, reason)) continue;
                }
                fields.Add(field);
            }
            if (factory != null)
            {

                // Each user field also passes through DesignEntityField and is skipped when any
                // kept field shares its FieldName or Name. Reflected fields leave FieldName null,
                // so a user field whose FieldName is still null after DesignEntityField is skipped
                // once the list holds any reflected field.
                var userFields = (EntityFieldList)TypeUtil.Invoke(factory, "GetUserEntityMembers", entity, reason);
                foreach (var field in userFields)
                {
                    if (!(bool)TypeUtil.Invoke(factory, "DesignEntityField", field, entity, reason)) continue;
                    if (fields.Exists(item => item.FieldName == field.FieldName || item.Name == field.Name)) continue;
                    // FieldOrder 0 counts as unset and is replaced by the current count. An
                    // explicit order is kept and may tie with a reflected field.
                    if (field.FieldOrder == 0) field.FieldOrder = fields.Count;
                    fields.Add(field);
                }
            }


            // List.Sort is not stable, so fields with equal FieldOrder may come out in any order.
            fields.Sort(OrderComparer);

            // When Zeichen.IsEntry finds "nogroup" in reason, every field loses its group.
            // Clearing GroupTitle makes it fall back to the now-null FieldGroup.
            bool noGroups = Zeichen.IsEntry("nogroup", reason);
            if (noGroups)
            {
                foreach (var item in fields)
                {
                    item.FieldGroup = null;
                    item.GroupTitle = null;
                }
            }

            // Translation runs last, so it sees the final order and group settings.
            Manager.Translate(entityName, fields);

            return fields;
        }

        private EditType GetEditType(TypeCode type, string fieldName)
        {
            EditType result;

            // Name rules win over the type: Notice, Notiz and Memo become Memo and ImageName
            // becomes Image. Otherwise the TypeCode decides; SByte, Object, DBNull and Empty
            // throw, which aborts the whole GetEntityMembers call.
            if (Zeichen.IsEntry(fieldName, "Notice,Notiz,Memo")) {
                result = EditType.Memo;
            } else
            if (Zeichen.IsEntry(fieldName, "ImageName")) {
                result = EditType.Image;
            }
            else
                switch (type)
                {
                    case TypeCode.Boolean:
                        result = EditType.Boolean;
                        break;
                    case TypeCode.Byte:
                        result = EditType.Number;
                        break;
                    case TypeCode.Char:
                        result = EditType.String;
                        break;
                    case TypeCode.DateTime:
                        result = EditType.DateTime;
                        break;
                    case TypeCode.Decimal:
                        result = EditType.Decimal;
                        break;
                    case TypeCode.Double:
                        result = EditType.Decimal;
                        break;
                    case TypeCode.Single:
                        result = EditType.Decimal;
                        break;
                    case TypeCode.Int16:
                        result = EditType.Number;
                        break;
                    case TypeCode.Int32:
                        result = EditType.Number;
                        break;
                    case TypeCode.Int64:
                        result = EditType.Number;
                        break;
                    case TypeCode.String:
                        result = EditType.String;
                        break;
                    case TypeCode.UInt16:
                        result = EditType.Number;
                        break;
                    case TypeCode.UInt32:
                        result = EditType.Number;
                        break;
                    case TypeCode.UInt64:
                        result = EditType.Number;
                        break;
                    default:
                        throw new Exception(String.Format("Unknown type code {0}", type));
                }
            return result;
        }

        /// <summary>
        /// Searches the manager's own namespace and then each base type's namespace. Next it tries
        /// Zalvalin.Frame, then KnownTypeProvider. It throws if nothing is found.
        /// </summary>
        public static Type ResolveType(EntityManager manager, string objectName)
        {
            Ensure.IsNotNull(manager, "Manage is null");
            Ensure.IsNotNull(manager.GetType(), "Type of Manager is null");
            Ensure.IsNotNull(manager.GetType().Assembly, "Assembly is null");

            Type result = null;
            // The loop body is empty and the lookup sits in the increment, using the current type
            // before moving to its base. The chain therefore ends with System.Object, so for a
            // name such as String, System.String is found before the later fallbacks are tried.
            // The loop stops at the first hit.
            for (
                Type thisType = manager.GetType();
                result == null && thisType != null;
                result = TypeUtil.GetType(thisType.Assembly, thisType.Namespace + "." + objectName), thisType = thisType.BaseType
                );
            if (result == null)
            {
                var assembly = typeof(EntityManager).Assembly;
                result = TypeUtil.GetType(assembly, "Zalvalin.Frame." + objectName);
            }
            if (result == null) result = KnownTypeProvider.ResolveType(objectName);
            Ensure.IsNotNull(result, "Could not locate type with name '" + objectName + "'");
            return result;
        }

        public static bool IsVisualField(string fieldName)
        {
            // The IVisualItem field list is built on first use and then cached in a static field
            // shared by all providers.
            return VisualFields.Contains(fieldName);
        }
        private static FieldList VisualFields
        {
            get
            {
                if (_ivisualFields == null)
                {
                    _ivisualFields = TypeUtil.GetFields(typeof(IVisualItem));
                }
                return _ivisualFields;
            }
        }
        private static FieldList _ivisualFields = null;
    }

    public class SelectionValueComparer : Comparer<SelectionValue>
    {
        public override int Compare(SelectionValue x, SelectionValue y)
        {
            // Nulls sort first; otherwise Text is compared in the current culture ignoring case,
            // so "apple" and "Apple" are equal.
            if (x == null && y == null) return 0;
            else if (x == null) return -1;
            else if (y == null) return 1;
            else return String.Compare(x.Text, y.Text, StringComparison.CurrentCultureIgnoreCase);
        }
    }

    public class EntityFieldOrderComparer : Comparer<EntityField>
    {
        public override int Compare(EntityField x, EntityField y)
        {
            // Subtracting orders gives the sign directly, so 3 against 5 gives -2 and the lower
            // FieldOrder sorts first.
            return x.FieldOrder - y.FieldOrder;
        }
    }

}
