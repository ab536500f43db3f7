/*
 * Builds and runs searches that can span several entity types. FactoryList keeps factories in two
 * lookups: one keyed by factory type name and one keyed by entity type name.
 * FindFactory.GetFindPool assembles a Find from a pool. It holds one FindCondition per pool
 * entity, one selector field per entity listing its searchable columns, then the pool's extra
 * fields and initial values. GetFindResult calls BuildWhereClauses to turn the conditions into one
 * FindResult per entity. With a single result or NoMerge, each result evaluates itself; otherwise
 * the clauses are merged into one joined SELECT whose rows are split back into entities. FindPool
 * hooks run at fixed points so a pool can alter each stage.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Runtime.Serialization;
using System.ServiceModel;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;
using System.Web;
using System.Web.Script.Serialization;
using Zalvalin.Basics;
using Zalvalin.Dbms;

namespace Zalvalin.Frame
{
    /// <summary>
    /// Pairs a factory with the entity type it produces; the same instance is stored in both
    /// lookups of FactoryList.
    /// </summary>
    public class FactoryEntry
    {
        public IWebEntityFactory Factory;
        public Type EntityType;
    }

    /// <summary>
    /// Keyed by the factory's runtime type name; the private EntityTypeList holds the same entries
    /// keyed by entity type name.
    /// </summary>
    public class FactoryList : SortedList<string, FactoryEntry>
    {
        /// <summary>
        /// Each key is added only if absent, so the first registration for a factory type or entity
        /// type is kept. The returned entry may therefore be one stored in neither list.
        /// </summary>
        public FactoryEntry Add(IWebEntityFactory factory, Type entityType)
        {
            FactoryEntry entry = new FactoryEntry();
            entry.Factory = factory;
            entry.EntityType = entityType;
            // Type.ToString yields the namespace-qualified name, so names passed to GetFactory and
            // GetEntityType must use that form.
            string key = factory.GetType().ToString();
            if (!ContainsKey(key))
            {
                lock (this)
                {
                    // The key is checked again under the lock so that two threads passing the
                    // unlocked check cannot both add it; SortedList.Add throws on a duplicate key.
                    // Called with a string key, this resolves to the inherited SortedList.Add, not
                    // the overload above.
                    if (!ContainsKey(key))
                        Add(key, entry);
                }
            }
            string key2 = entityType.ToString();
            if (!EntityTypes.ContainsKey(key2))
            {
                lock (EntityTypes)
                {
                    if (!EntityTypes.ContainsKey(key2))
                        EntityTypes.Add(key2, entry);
                }
            }
            return entry;
        }

        /// <summary>
        /// The SortedList indexer throws KeyNotFoundException for a name that was never registered.
        /// </summary>
        public IWebEntityFactory GetFactory(string factoryName)
        {
            return this[factoryName].Factory;
        }

        public IWebEntityFactory GetEntityFactory(Type entityType)
        {
            // Builds the key with ToString exactly as Add did, so any registered Type finds its
            // entry.
            return EntityTypes[entityType.ToString()].Factory;
        }

        public IWebEntityFactory GetEntityFactory(string entityClassName)
        {
            // The name must be the full type name as Type.ToString produced it at registration.
            return EntityTypes[entityClassName].Factory;
        }

        public Type GetEntityType(string factoryName)
        {
            return this[factoryName].EntityType;
        }
        /// <summary>
        /// A second index over the same FactoryEntry objects, filled only through Add above.
        /// </summary>
        private EntityTypeList EntityTypes = new EntityTypeList();
    }

    public class EntityTypeList : SortedList<string, FactoryEntry>
    {
    }

    /// <summary>
    /// A search request and its answer. Conditions and Results are not serialized directly; they
    /// travel through the private array properties below under those same names.
    /// </summary>
    [DataContract]
    public class Find : WebEntity
    {
        [IgnoreDataMember]
        public FindConditionList Conditions = new FindConditionList();
        [DataMember]
        public EntityFieldList Fields = new EntityFieldList();
        [IgnoreDataMember]
        public FindResultList Results = new FindResultList();

        /// <summary>
        /// Has no DataMember, so a deserialized Find arrives without a pool; OnGetFindPool rebuilds
        /// one when it is null.
        /// </summary>
        private FindPool _Pool;
        private EntityManager _Manager;

        public Find()
        {
        }

        public override string EntityName
        {
            get
            {
                return "Find";
            }
        }

        /// <summary>
        /// Used by GetFindPool; the manager given here takes precedence over the inherited one.
        /// </summary>
        public Find(EntityManager manager, string poolName)
        {
            _Manager = manager;
            PoolName = poolName;
        }

        [DataMember]
        public string PoolName { get; set; }

        [IgnoreDataMember]
        public bool NoMerge { get; set; }

        [DataMember(Name = "Conditions")]
        private FindCondition[] WsConditions
        {
            get
            {
                return Conditions.ToArray();
            }
            set
            {
                // The setter builds a fresh list from the incoming array, so deserialization
                // yields exactly the conditions sent.
                Conditions = new FindConditionList();
                Conditions.AddRange(value);
            }
        }

        [DataMember(Name = "Results")]
        private FindResult[] WsResults
        {
            get
            {
                return Results.ToArray();
            }
            set
            {
                // Likewise replaces the results with the incoming array rather than appending.
                Results = new FindResultList();
                Results.AddRange(value);
            }
        }

        [IgnoreDataMember]
        public FindPool FindPool
        {
            get
            {
                return _Pool;
            }
            set
            {
                _Pool = value;
            }
        }

        [IgnoreDataMember]
        public override EntityManager Manager
        {
            get
            {
                // Returns the manager set by the constructor or AssignManager, falling back to the
                // base lookup.
                if (_Manager != null)
                    return _Manager;
                return base.Manager;
            }
        }

        public void AssignManager(EntityManager manager)
        {
            // BuildWhereClauses calls this so that a Find received over the wire uses the
            // factory's manager.
            _Manager = manager;
        }

    }

    [DataContract]
    public class FindList : WebEntityList<Find>
    {
        public override string EntityName
        {
            get
            {
                return "Find";
            }
        }
    }

    public class FindFactory : WebEntityFactory<Find, FindList>
    {
        public FindFactory(EntityManager manager)
        {
            Manager = manager;
        }

        public override Find CreateEntity()
        {
            Find entity = new Find();
            // Wires the entity to the manager's AquireEntityManager handler so a Find created
            // without a manager can still reach one.
            entity.AquireEntityManager += Manager.AquireEntityManager;
            return entity;
        }

        /// <summary>
        /// Virtual so derived factories can supply their own pools. The base version acts only when
        /// no pool is set, so the repeated call from BuildWhereClauses keeps an existing pool. It
        /// creates a pool named after PoolName with one entity of that name, using FindResult, plus
        /// a MaxResult combo field.
        /// </summary>
        public virtual void OnGetFindPool(Find item)
        {
            if (item.FindPool == null)
            {
                item.FindPool = new FindPool { GroupName = item.PoolName };
                item.FindPool.Entities.Add(item.PoolName, typeof(FindResult));

                EntityField maxResult = new EntityField()
                {
                    Name = "MaxResult",
                    FieldName = "MaxResult",
                    EditType = EditType.ComboBox,
                    TypeCode = TypeCode.Int32,
                    Visible = true
                };
                // Choices offered for MaxResult; each value is added with its own text as the
                // label.
                int[] list = new int[] { 50, 100, 300, 500, 1000, 1500, 2000 };
                foreach (int line in list)
                {
                    maxResult.Add(line.ToString(), line, false);
                }
                item.FindPool.AddField(maxResult);
            }
        }

        public Find GetFindPool(string group)
        {
            // Steps: build the pool, let it adjust itself, add a condition and selector field per
            // entity, sort, append the extra fields, then copy the initial values.
            Find find = new Find(Manager, group);
            OnGetFindPool(find);
            // Runs after the pool exists and before its entities are walked, so changes it makes
            // to Entities are reflected below.
            find.FindPool.OnPreGetFindPool(Manager);
            // Counts entities and serves as the fallback FieldOrder.
            int c = 0;
            foreach (FindPoolEntity entry in find.FindPool.Entities)
            {
                // Add find conditions
                FindCondition condition = find.Conditions.Add(entry.EntityName, Manager);
                // The translated entity name becomes the pool entry title and the selector field's
                // title.
                entry.Title = Manager.Translate(entry.EntityName);

                // Add find fields
                EditType edittype = EditType.Find;
                // Selector field for this entity. FieldOrder uses a positive SortOrder, else the
                // entity's position; entities with SortOrder 0, 0, 5 get orders 0, 1, 5.
                EntityField findField = new EntityField()
                {
                    EditType = edittype,
                    EditTypeName = edittype.ToString(),
                    Name = entry.EntityName,
                    ReadOnly = false,
                    Title = entry.Title,
                    TypeCode = TypeCode.String,
                    TypeName = "String",
                    Visible = true,
                    SelectionValues = new SelectionValueList(),
                    FieldOrder = entry.SortOrder > 0 ? entry.SortOrder : c
                    ,MetaData = "entity"
                };

                // The factory is found by convention under the entity name plus "Factory"; the
                // cast throws if that value is not an IWebEntityFactory.
                IWebEntityFactory factory = (IWebEntityFactory)Manager.GetValue(entry.EntityName + "Factory");
                Table table = factory.DbmsTable;

                // Every selector starts with an empty-valued placeholder and an "ALL" choice.
                findField.SelectionValues.Add(Manager.Translate("Field..."), "");
                findField.SelectionValues.Add(Manager.Translate("ALL"), "ALL");
                // Fields are listed by translated name, and only those whose FieldName matches a
                // column of the factory's table are offered. With no table, only the two fixed
                // choices remain.
                foreach (EntityField efield in condition.Fields.OrderBy(x => Manager.Translate(x.Name, entry.EntityName)))
                {
                    efield.Title = Manager.Translate(efield.Name, entry.EntityName);
                    if (table != null && table.Columns.Exists(x => efield.FieldName.Eq(x.Name)))
                    {
                        findField.SelectionValues.Add(efield.Title, efield.Name);
                    }
                }
                find.Fields.Add(findField);

                c++;
            }

            // Sort fields
            IOrderedEnumerable<EntityField> fields = find.Fields.OrderBy(x => x.FieldOrder);
            // Rebuilt in FieldOrder; OrderBy is stable, so equal orders keep entity order.
            find.Fields = new EntityFieldList();
            foreach (EntityField ffield in fields)
                find.Fields.Add(ffield);

            // Extra fields get orders -1, -2, and so on; for two extra fields that is -1 and -2.
            // They are appended after the sort, so they follow the entity selectors in the list.
            int order = -1;
            // Add additional Fields
            foreach (EntityField field in find.FindPool.AdditionalFields)
            {
                field.Title = Manager.Translate(field.Name);
                find.Fields.Add(field);
                // For a combo bound to an entity, that entity's factory refills the choices
                // through DesignEntityField. SelectionValues is cleared first so the result can be
                // detected. If the lookup or the call throws, or leaves the list null, the
                // original choices are restored.
                if (field.EditType == EditType.ComboBox && !string.IsNullOrWhiteSpace(field.FieldEntityName))
                {
                    SelectionValueList keepvaluelist = field.SelectionValues;
                    IWebEntityFactory factory = null;
                    try
                    {
                        factory = (IWebEntityFactory)Manager.GetValue(field.FieldEntityName + "Factory");
                        field.SelectionValues = null;
                        factory.Invoke("DesignEntityField", field, null, find.FindPool.Reason);
                    }
                    catch { }
                    if (field.SelectionValues == null)
                        field.SelectionValues = keepvaluelist;
                }

                field.FieldOrder = order--;
                field.FieldGroup = null; // flatten name space
                field.GroupTitle = null; // use translation title instead
                // Marks extra fields as "field", as opposed to the "entity" selectors built above.
                field.MetaData = "field";
            }

            // Initial Valuepairs

            foreach (ValuePair pair in find.FindPool.InitialFieldValues.Values)
            {
                // Copies the pool's initial values into the Find so they arrive pre-filled.
                find.ValuePairs.Add(pair.Key, pair);
            }
            return find;
        }

        public Find GetFindResult(Find find)
        {
            // Rebuilds Results from the conditions, so any results sent with the Find are
            // discarded.
            BuildWhereClauses(find);

            // When the pool vetoes, the Find returns with results built but not evaluated, and
            // OnGetFindResult is skipped.
            if (!find.FindPool.OnPreExecute(find)) // Modifiy find Conditions from this point of view
                return find;

            // Each result runs its own query, using Where2 when already set and otherwise Where.
            if (find.NoMerge || find.Results.Count == 1)
            {
                foreach (FindResult result in find.Results)
                {
                    if (result.Where2 == null)
                        result.Where2 = result.Where;
                    result.Evaluate(find, result.Where2);
                }
            }
            // This test is the exact opposite of the one above except when there are no results,
            // where neither branch runs.
            if (!find.NoMerge && find.Results.Count > 1)
            {
                // The merged query is stored as Where2 of the first result; its parameters are
                // collected from all results.
                find.Results[0].Where2 = new SqlWhereClause();
                SqlWhereClause where = find.Results[0].Where2;
                string select = "SELECT DISTINCT{0}";
                // Only the first condition's MaxResult counts: 100 gives "SELECT DISTINCT TOP
                // 100", while null or 0 gives "SELECT DISTINCT".
                string select1 = string.Format(select, find.Conditions[0].MaxResult > 0 ? " TOP " + find.Conditions[0].MaxResult : ""); // merged select clause
                string selectFields = ""; // each entity's name and columns
                string fromjoin = "";
                string orderby = "";
                string fromwhere = "";
                for (int i = 0; i < find.Results.Count; i++)
                {
                    FindResult preresult = i > 0 ? find.Results[i - 1] : null;
                    FindResult result = find.Results[i];
                    string tableid = result.Factory.DbmsTable.TABLE_SCHEMA + "." + result.Factory.DbmsTable.Name;
                    string pretableid = preresult != null ? preresult.Factory.DbmsTable.TABLE_SCHEMA + "." + preresult.Factory.DbmsTable.Name : null;

                    // build select clause;
                    if (!string.IsNullOrWhiteSpace(selectFields))
                        selectFields += ", ";
                    // Each entity adds a constant marker column named after it, followed by all
                    // its columns, for example "'Customer' AS Customer, sales.Customer.*". The
                    // markers are used later to split rows.
                    selectFields += string.Format("'{0}' AS {0}, {1}.* \r\n", result.EntityName, tableid);

                    // build inner join
                    if (fromjoin == "")
                        fromjoin += string.Format("FROM {0}\r\n", tableid);
                    else
                    {
                        // The first table opens the FROM, and each later table is joined to the
                        // one before it. The column comes from MergField unless the previous
                        // pool's PairingList maps the current table name to another, and the same
                        // name is used on both sides.
                        string mergfield = result.FindPool.MergField; // setzt voraus !!!  MergeFelder immer gleich
                        if (preresult.FindPool.PairingList.ContainsKey(result.Factory.DbmsTable.Name))
                            mergfield = preresult.FindPool.PairingList[result.Factory.DbmsTable.Name];
                        fromjoin += string.Format("INNER JOIN {0} ON {1} = {2}\r\n", tableid, tableid + "." + mergfield, pretableid + "." + mergfield);
                    }

                    // build where clause
                    if (fromwhere == "")
                    {
                        // The first clause is kept whole, including its WHERE keyword, minus any
                        // ORDER BY tail.
                        fromwhere = result.Where.Clause;
                        int pos = Zeichen.IndexOf(fromwhere, "ORDER BY");
                        if (pos >= 0)
                        {
                            orderby += fromwhere.Substring(pos);
                            fromwhere = fromwhere.Substring(0, pos);
                        }
                    }
                    else
                    {
                        string clause = result.Where.Clause;
                        int pos = Zeichen.IndexOf(clause, "ORDER BY");
                        if (pos >= 0)
                        {
                            // Later clauses add their ORDER BY items with a comma, and their WHERE
                            // becomes AND. Given "WHERE a=@a ORDER BY a" then "WHERE b=@b ORDER BY
                            // b", the result is "WHERE a=@a AND b=@b" and "ORDER BY a, b".
                            orderby = (orderby == "" ? "ORDER BY" : orderby + ",") + clause.Substring(pos + "ORDER BY".Length);
                            clause = clause.Substring(0, pos);
                        }
                        pos = Zeichen.IndexOf(clause, "WHERE ");
                        if (pos >= 0)
                            clause = clause.Substring(0, pos) + "AND " + clause.Substring(pos + "WHERE ".Length);
                        fromwhere = fromwhere + clause + "\r\n";
                    }

                    // Parameter
                    if (result.Where.Parameters != null)
                    {
                        // Parameters of every result are gathered into the one merged clause.
                        foreach (SqlParameter par in result.Where.Parameters)
                            where.Add(par.Name, par.Value);
                    }
                }

                where.Clause = select1 + selectFields + fromjoin + fromwhere + orderby;
                
                FindResult fr = find.Results[0];
                List<WebEntity> fl = new List<WebEntity>();
                // The merged query runs without a transaction against the first result's database.
                using (DbConnector conn = new DbConnector(TransactionLevel.None, fr.Factory.DatabaseId))
                {
                    using (SqlCursor curs = conn.CreateCursor(where.Clause))
                    {
                        if (where.Parameters != null)
                        {
                            foreach (SqlParameter par in where.Parameters)
                                curs.AddWithValue(par.Name, par.Value);
                        }
                        using (SqlRowReader rows = new SqlRowReader(curs.ExecuteReader(), true))
                        {
                            // marks holds, per result in order, the index of the column after its
                            // marker. For columns [Customer, id, name, Invoice, id, total] and
                            // results Customer then Invoice, marks is [1, 4].
                            List<int> marks = new List<int>();
                            int k = 0;
                            for (int j = 0; j < rows.FieldCount && k < find.Results.Count; j++)
                            {
                                if (rows.Fields[j].Name == find.Results[k].EntityName)
                                {
                                    marks.Add(j + 1);
                                    k++;
                                }
                            }
                            // Every row yields one entity per result, all appended to a single
                            // flat list in result order.
                            foreach (SqlRow row in rows)
                            {
                                k = 0;
                                foreach (FindResult found in find.Results)
                                {
                                    WebEntity e = found.Factory.CreateWebEntity();
                                    // Passes the next marker's index (marks[k+1]-1, which is 3 for
                                    // the Customer example) or -1 for the last result.
                                    int fieldcount = k < find.Results.Count - 1 ? marks[k + 1] - 1: -1;
                                    found.Factory.Assign(e, row, rows, marks[k], fieldcount);
                                    fl.Add(e);
                                    k++;
                                }
                            }
                        }
                    }
                }
                // The whole merged list is stored on the first result only; the other results get
                // no Items here.
                fr.Items = fl.ToArray();
            }
            // Runs on both the single and merged paths, after evaluation.
            find.FindPool.OnGetFindResult(find);
            return find;
        }

        public SqlWhereClause BuildWhereClauses(Find find)
        {
            // Resets Results and ensures a manager and pool, so a Find received from a client can
            // be processed.
            find.AssignManager(Manager);
            find.Results = new FindResultList();
            OnGetFindPool(find);

            find.FindPool.OnPreFindResult(find);
            JavaScriptSerializer serializer = new JavaScriptSerializer();
            // Settings are read only from the first condition's values and then applied to every
            // result below.
            if (find.Conditions != null && find.Conditions.Count > 0)
            {
                foreach (ValuePair pair in find.Conditions[0].ValuePairs.Values)
                {
                    if (pair.Value is string && Zeichen.IndexOf((string)pair.Value, "/Date(") == 0)
                    {
                        // Values in the "/Date(...)/" form are wrapped as a quoted JSON string
                        // with escaped slashes so JavaScriptSerializer parses them; "/Date(0)/"
                        // becomes "\/Date(0)\/" and yields the Unix epoch.
                        string value = ((string)pair.Value).Replace("/Date(", "\"\\/Date(").Replace(")/", ")\\/\"");
                        pair.DataType = DataTypes.DateTime;
                        pair.Type = typeof(DateTime);
                        pair.Value = serializer.Deserialize<DateTime>(value);
                    }
                    if (pair.Key.Eq("MaxResult") && pair.Value != null)
                        find.Conditions[0].MaxResult = Convert.ToInt32(pair.Value);
                    if (pair.Key.Eq("Cascading") && pair.Value != null)
                        find.Conditions[0].Cascading = Convert.ToBoolean(pair.Value);
                }
            }

            foreach (FindCondition condition in find.Conditions)
            {
                // Each condition needs a matching pool entity; the entity's OrderBy applies only
                // when the condition has none.
                FindPoolEntity entity = find.FindPool.GetEntity(condition.EntityName);
                if (string.IsNullOrWhiteSpace(condition.OrderBy) && !string.IsNullOrWhiteSpace(entity.OrderBy))
                    condition.OrderBy = entity.OrderBy;
                condition.SqlFields = entity.SqlFields;
                // The result class comes from the pool entity and is created through its
                // parameterless constructor.
                FindResult result = (FindResult)Activator.CreateInstance(entity.FindResultType);
                result.EntityName = condition.EntityName;
                result.Condition = condition;
                result.FindPool = entity;
                result.Where = result.GetWhereClause(find);
                if (result.Where == null)
                    continue; // silent skip 
                result.Where.MaxResult = find.Conditions[0].MaxResult;
                result.Where.Cascading = find.Conditions[0].Cascading;
                find.Results.Add(result);
            }
            if (find.Results.Count > 0)
                return find.Results[0].Where;
            return null;
        }

        /// <summary>
        /// Flattens an entity tree depth-first, parent before children, into the list, then empties
        /// each SubItems after copying it.
        /// </summary>
        private void Fill(List<WebEntity> list, WebEntity item)
        {
            list.Add(item);
            if (item.SubItems != null)
            {
                foreach (WebEntity i in item.SubItems.Items)
                {
                    Fill(list, i);
                }
                item.SubItems.Clear();
            }
        }

        /// <summary>
        /// Orders entities field by field in the sequence given by Fields; the (long) unboxing
        /// requires each compared value to be a boxed long.
        /// </summary>
        private class FindComparer : IComparer<WebEntity>
        {
            public List<string> Fields = new List<string>();

            /// <summary>
            /// A field both entities hold with both values set decides at once by their difference;
            /// for A=5 against A=3 it returns 2. A null on one side is remembered but comparison
            /// continues. The first field held by only one entity sets 1 if x holds it, else -1.
            /// Remembered nulls outrank that.
            /// </summary>
            public int Compare(WebEntity x, WebEntity y)
            {
                int k = 0;
                int b = 0;
                int n = 0;
                foreach (string field in Fields)
                {
                    if (x.Contains(field) && y.Contains(field))
                    {
                        if (x[field] == null && y[field] != null)
                            n = -1;
                        else if (x[field] != null && y[field] == null)
                            n = 1;
                        else if (x[field] != null && y[field] != null)
                            k = (int)((long)x[field] - (long)y[field]);
                        if (k != 0)
                            return k;
                    }
                    else if (b == 0)
                    {
                        if (x.Contains(field))
                            b = 1;
                        else
                            b = -1;
                    }
                }
                if (n != 0)
                    return n;
                return b;
            }

            /// <summary>
            /// Same as Compare, except fields held by only one entity are ignored; b stays 0, so
            /// the result falls back to the null outcome or 0.
            /// </summary>
            public int Compare2(WebEntity x, WebEntity y)
            {
                int k = 0;
                int b = 0;
                int n = 0;
                foreach (string field in Fields)
                {
                    if (x.Contains(field) && y.Contains(field))
                    {
                        if (x[field] == null && y[field] != null)
                            n = -1;
                        else if (x[field] != null && y[field] == null)
                            n = 1;
                        else if (x[field] != null && y[field] != null)
                            k = (int)((long)x[field] - (long)y[field]);
                        if (k != 0)
                            return k;
                    }
                }
                if (n != 0)
                    return n;
                return b;
            }
        }
    }

    [DataContract]

    public class FindCondition : WebEntity
    {
        private string _EntityName = null;
        [DataMember]
        public EntityFieldList Fields = new EntityFieldList();

        [DataMember]
        public string Conditions;
        [DataMember]
        public string AdditionalConditions;

        [DataMember]
        public string AdditionalClause;

        [DataMember]
        public string SqlFields;

        [DataMember]
        public string OrderBy;

        /// <summary>
        /// Only the first condition's MaxResult and Cascading are used, and they apply to the whole
        /// search.
        /// </summary>
        [DataMember]
        public int? MaxResult;

        [DataMember]

        public bool? Cascading;

        [IgnoreDataMember]
        internal FindClauseList Clauses;

        public FindCondition(string entityName, EntityManager manager)
        {
            EntityName = entityName;
            EntityFieldProvider provider = new EntityFieldProvider(manager);
            Fields = provider.GetEntityMembers(EntityName, null, "find");
        }

        public override string EntityName
        {
            get
            {
                return _EntityName;
            }
            set
            {
                _EntityName = value;
            }
        }

        /// <summary>
        /// Combines the text conditions, the additional conditions and one clause per value pair
        /// into Clauses. The first additional clause is joined with AND when text conditions exist.
        /// A key "Amount;&gt;=" with value 10 gives field Amount, operator "&gt;=", value "10". A
        /// key without ";" uses "==", and a null value becomes an empty string.
        /// </summary>
        internal void ExtractConditions()
        {
            // A null condition string is parsed as empty.
            FindClauseList list = new FindClauseList(Conditions??"");
            FindClauseList addlist = new FindClauseList(AdditionalConditions ?? "");
            if (list.Count > 0 && addlist.Count > 0)
            {
                addlist[0].LeftOperand = "AND";
            }
            foreach (FindClause item in addlist)
            {
                list.Add(item);
            }

            foreach (ValuePair pair in this.ValuePairs.Values)
            {
                FindClause add = new FindClause();
                if (list.Count > 0)
                    add.LeftOperand = "AND";
                string fieldName = pair.Key;
                string operand = "==";
                if (Zeichen.IndexOf(pair.Key, ";") != -1)
                {
                    fieldName = pair.Key.Split(';')[0];
                    operand = pair.Key.Split(';')[1];
                }
                add.FieldName = fieldName;
                add.Operator = operand;
                add.Value = Convert.ToString(pair.Value);
                list.Add(add);
            }
            // Replaces any earlier clauses, so repeated calls do not accumulate.
            Clauses = list;
        }
    }

    [CollectionDataContract]
    public class FindConditionList : List<FindCondition>
    {
        /// <summary>
        /// Returns the new condition so the caller can read the Fields its constructor loaded.
        /// </summary>
        public FindCondition Add(string entityName, EntityManager manager)
        {
            FindCondition condition = new FindCondition(entityName, manager);
            base.Add(condition);
            return condition;
        }
    }
}
