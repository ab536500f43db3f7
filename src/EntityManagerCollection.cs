using System;
using System.Collections.Generic;
using Zalvalin.Basics;
using System.Threading;

namespace Zalvalin.Frame
{
    /// <summary>
    /// Keeps Track of the Modification (Property Changes) of an entity
    /// </summary>
    public class PropertyChange
    {
        public string PropertyName;
        public object OriginalValue;
        public object Value;

        public PropertyChange(string propName)
        {
            PropertyName = propName;
        }
    }

    public class PropertyChangeList : SortedList<string, PropertyChange>
    {

    }

    public class EntityModification
    {
        public WebEntity Entity;
        public PropertyChangeList PropertyChanges = new PropertyChangeList();
    }

    /// <summary>
    /// Keeps Track of the properties and value changes made on entities
    /// </summary>
    public class EntityModificationList : List<EntityModification>
    {
        /// <summary>
        /// Only the latest "cached" item is saved to provide a fast response,
        /// because the entity manager do a lot of consecutive identity checks 
        /// </summary>
        private EntityModification cachedItem = null;

        /// <summary>
        /// Searches a entity modification and record in the entity modification list
        /// </summary>
        /// <param name="item"></param>
        public EntityModification Find(WebEntity item)
        {
            // Entities are matched with Equals, so two instances that are equal share one
            // modification record.
            if (cachedItem != null && item.Equals(cachedItem.Entity)) return cachedItem;
            // Loop from the last entity up to the first, because the most recent modification takes
            // place during  a delete
            for (int i = Count - 1; i >= 0; i--)
            {
                EntityModification modification = this[i];
                if (modification.Entity.Equals(item))
                {
                    cachedItem = modification;
                    return modification;
                }
            }
            return null;
        }

        /// <summary>
        /// creates a new modification record for current entity
        /// </summary>
        /// <param name="item"></param>
        public EntityModification Add(WebEntity item)
        {
            EntityModification result = new EntityModification();
            result.Entity = item;
            Add(result);
            return result;
        }

        /// <summary>
        /// adds a new modification record for the current proerty
        /// </summary>
        /// <param name="changedEntity">The modification to be enhanced by the new record</param>
        /// <param name="propertyName">The modified property name</param>
        public void Add(EntityModification changedEntity, string propertyName)
        {
            // Only the first change records the original value, so later changes keep the value
            // from before any edit.
            if (!changedEntity.PropertyChanges.ContainsKey(propertyName))
            {
                changedEntity.PropertyChanges.Add(propertyName, new PropertyChange(propertyName));
                changedEntity.PropertyChanges[propertyName].OriginalValue = changedEntity.Entity[propertyName];
            }
        }

        /// <summary>
        /// removes an item from the modification list
        /// </summary>
        /// <param name="item"></param>
        public new bool Remove(EntityModification item)
        {
            // Clears the cache so a removed record is not returned by Find.
            if (item!=null && item.Equals(cachedItem)) cachedItem = null;
            return base.Remove(item);
        }

        /// <summary>
        /// clears the whole modification list
        /// </summary>
        public new void Clear()
        {
            cachedItem = null;
            base.Clear();
        }
    }

    /// <summary>
    /// Keeps track of the modifications made to the entities
    /// </summary>
    public class EntityModificationsList : SortedList<string, EntityModificationList>
    {
    }

    public class ConvertValueEventArgs
    {
        public object Value;
        public ValuePair Pair;
        public object NewValue;
    }

    /// <summary>
    /// Maps managed thread ids to managers. All access locks on the shared Managers instance.
    /// </summary>
    public class EntityManagerList : SortedList<long, EntityManager>
    {
        public static EntityManagerList Managers = new EntityManagerList();
        public static EntityManager ThreadManager
        {
            get
            {
                lock (Managers)
                {
                    if (Managers.ContainsKey(Thread.CurrentThread.ManagedThreadId)) return Managers[Thread.CurrentThread.ManagedThreadId];
                }
                return null;
            }
        }
        /// <summary>
        /// Replaces any manager already registered for the calling thread.
        /// </summary>
        public static void Add(EntityManager manager)
        {
            lock (Managers)
            {
                if (Managers.ContainsKey(Thread.CurrentThread.ManagedThreadId)) Managers.Remove(Thread.CurrentThread.ManagedThreadId);
                Managers.Add(Thread.CurrentThread.ManagedThreadId, manager);
            };
        }
        public static void Remove2(int threadId)
        {
            lock (Managers)
            {
                if (Managers.ContainsKey(threadId)) Managers.Remove(threadId);
            }
        }
    }

    public class AuthenticationException : Exception
    {
        public AuthenticationException() { }
        public AuthenticationException(string errorText) : base(errorText) { }
    }
    public class InvalidAccessTokenException : AuthenticationException
    {
        public InvalidAccessTokenException() { }
        public InvalidAccessTokenException(string errorText) : base(errorText) { }
    }
}
