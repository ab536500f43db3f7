using System;
using System.Collections.Generic;
using Zalvalin.Basics;
using System.ComponentModel;
using System.Linq;
using System.Globalization;

namespace Zalvalin.Frame
{
    /// <summary>
    /// EntityManager is the unit of work class for this package. EntityManager is the in-process cache
    /// for entities to collect modifications made &/or to entities switiching a database transaction on.
    /// </summary> 
    public abstract class EntityManager : BasicSynchronizer, IDisposable
    {
        public EntityModificationsList ModifiedEntities = new EntityModificationsList();
        public List<WebEntity> RemovedEntities = new List<WebEntity>();
        public WebInfo WebInfo;
        public FactoryList Factories = new FactoryList();
        public string Locale = "en";
        public string LoginName = null;
        public string LoginPassword = null;
        public string AccessToken = null;
        public string OperationName = null;
        public bool EntityCacheEnabled = false;
        private FindFactory _FindFactory = null;

        /// <summary>
        /// Events are disabled while the synchronizer is busy. Setting true enters and setting
        /// false leaves, so the settings must be paired.
        /// </summary>
        public bool EventsDisabled { get { return IsBusy(); } set { if (value) Enter(); else Leave(); } }

        /// <summary>
        /// A new CultureInfo is created on every read from Locale. An unknown locale throws here.
        /// </summary>
        public CultureInfo CultureInfo { get { return new CultureInfo(Locale); } }

        public abstract bool AuthenticateUser(AccessLevel accessLevel);
        public abstract void Translate(string EntityName, EntityFieldList fields);
        public abstract void Translate(string EntityName, IMenu menu);
        public abstract string Translate(string text,string category=null, string nameSpace=null);
        public abstract IMenu CreateMenuEntry(WebEntity entity, string reason);

        /// <summary>
        /// Records the original value before the first change of each property. The list is keyed
        /// by the full type name.
        /// </summary>
        public void WebEntity_PropertyChanging(object sender, PropertyChangingEventArgs e)
        {
            WebEntity entity = (WebEntity)sender;
            // be sure there is a list for the current enity class name
            string entityName = entity.GetType().FullName;
            if (!ModifiedEntities.ContainsKey(entityName))
            {
                ModifiedEntities.Add(entityName, new EntityModificationList());
            }
            EntityModificationList changedEntities = ModifiedEntities[entityName];

            // be sure the propery change was recorded
            EntityModification changedEntity = changedEntities.Find(entity);
            if (changedEntity == null)
            {
                changedEntity = changedEntities.Add(entity);
            }

            // record property change
            changedEntities.Add(changedEntity, e.PropertyName);
        }

        /// <summary>
        /// Assumes Changing ran first for the same property. Otherwise the lookup fails with an
        /// exception. The latest value replaces the earlier one.
        /// </summary>
        public void WebEntity_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            WebEntity entity = (WebEntity)sender;
            string entityName = entity.GetType().FullName;
            EntityModificationList changedEntities = ModifiedEntities[entityName];
            EntityModification changedEntity = changedEntities.Find(entity);
            changedEntity.PropertyChanges[e.PropertyName].Value = entity[e.PropertyName];
        }

        public delegate void ConvertValueEventHandler(ConvertValueEventArgs e);

        public static event ConvertValueEventHandler ConvertValue;
        public static void FireConvertValue(ConvertValueEventArgs e)
        {
            if (ConvertValue != null) ConvertValue(e);
        }

        public void AquireEntityManager(object sender, EntityManagerEventArgs e)
        {
            e.Manager = this;
            e.EventsDisabled = EventsDisabled;
        }

        /// <summary>
        /// All classes are saved in one transaction. Entries are removed as each class is done, so
        /// an exception leaves the unsaved classes recorded.
        /// </summary>
        public int SaveAll()
        {
            var result = 0;
            using (var dbThread = new DbConnector(TransactionLevel.Market))
            {
                while (ModifiedEntities.Count > 0)
                {
                    var item = ModifiedEntities.ElementAt(0);
                    var factory = Factories.GetEntityFactory(item.Key);
                    var entityList = item.Value;
                    // save all current modifications to the current entity class
                    for (int i = entityList.Count - 1; i >= 0 && entityList.Count > 0; i--)
                    {
                        EntityModification modification = entityList[i];
                        factory.SaveEntity(dbThread, modification.Entity);
                        result++;
                    }
                    ModifiedEntities.RemoveAt(0);
                }
                // The commit comes before Reset. If the commit fails, the recorded changes stay.
                dbThread.Commit();
                Reset();
            };
            return result;
        }

        public void Reset()
        {
            ModifiedEntities.Clear();
        }

        /// <summary>
        /// Searches modification list for corresponding entity class first, second call innerloop to find
        /// the modified entity inside this list and remove it. 
        /// </summary>
        /// <param name="entity">Modified entity</param>
        public void Reset(WebEntity entity)
        {
            string entityName = entity.GetType().FullName;
            if (!ModifiedEntities.ContainsKey(entityName))
            {
                return;
            }
            // find matching modified entity
            EntityModification modification = ModifiedEntities[entityName].Find(entity);
            ModifiedEntities[entityName].Remove(modification);
        }

        /// <summary>
        /// detach entity from ModifiedEntity cache
        /// </summary>
        /// <param name="entity">Modified entity</param>
        public void Detach(WebEntity entity)
        {
            // Removing the handlers stops further tracking before the record is dropped.
            entity.PropertyChanged -= new System.ComponentModel.PropertyChangedEventHandler(WebEntity_PropertyChanged);
            entity.PropertyChanging -= new System.ComponentModel.PropertyChangingEventHandler(WebEntity_PropertyChanging);
            Reset(entity);
        }

        /// <summary>
        /// Accepts all modifications of the current entity class and clears the entity list
        /// </summary>
        /// <param name="entityClass">Current Type (Entity / Business) </param>
        public void Reset(System.Type entityClass)
        {
            string entityName = entityClass.ToString();
            if (!ModifiedEntities.ContainsKey(entityName))
            {
                return;
            }
            ModifiedEntities[entityName].Clear();
        }

        public EntityModification FindChange(WebEntity entity)
        {
            string entityName = entity.GetType().FullName;
            if (!ModifiedEntities.ContainsKey(entityName))
            {
                return null;
            }
            EntityModification modification = ModifiedEntities[entityName].Find(entity);

            return modification;
        }
        /// <summary>
        /// Return Information baout entry are available in ModifiedEntity cache
        /// </summary>
        public bool HaveChanges()
        {
            bool result = false;
            foreach (var item in ModifiedEntities.Values)
            {
                if (item.Count > 0) { result = true; break; }
            }
            return result;
        }


        public virtual bool SilentLogin(AccessLevel accessLevel)
        {
            return false;
        }
 
        public virtual void EntityRemoved(IWebEntityFactory sender, WebEntityListEventArgs e)
        {
 
        }

        public virtual void EntitySaved(IWebEntityFactory sender, WebEntityListEventArgs e)
        {
        }

        protected EntityManager() : base()
        {
        }

        protected static EntityManager _Manager = null;

        /// <summary>
        /// This is the public way to get the EntityManager instance
        /// </summary>
        public static EntityManager Manager
        {
            get
            {
                EntityManager result = EntityManagerList.ThreadManager;
                if (result == null) result = GetManager();
                return result;
            }
        }
        /// <summary>
        /// This is the public way to get the EntityManager instance
        /// </summary>
        public static EntityManager ThreadManager
        {
            get
            {
                return EntityManagerList.ThreadManager;
            }
        }

        /// <summary>
        /// this static functions returns the EntityManager instance
        /// </summary>
        protected static EntityManager GetManager()
        {
            return _Manager;
        }

        /// <summary>
        /// this static function sets the EntityManager instance
        /// </summary>
        public static void SetManager(EntityManager manager)
        {
            _Manager = manager;
        }

        /// <summary>
        /// Detaches every factory from this manager and empties the list, so the manager cannot
        /// save afterwards.
        /// </summary>
        public void Dispose()
        {
            Reset();
            ModifiedEntities.Clear();
            foreach (var item in Factories.Values)
            {
                item.Factory.LooseManager();
            }
            Factories.Clear();
        }

        /// <summary>
        /// Returns the factory for Find entities, registering it on first use
        /// </summary>
        public virtual FindFactory FindFactory
        {
            // Created and registered for Find on first access. This is not guarded against
            // concurrent first access.
            get
            {
                if (_FindFactory == null)
                {
                    _FindFactory = new FindFactory(this);
                    Factories.Add(_FindFactory, typeof(Find));
                }
                return _FindFactory;
            }
        }
 
    }
}
