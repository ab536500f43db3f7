/*
 * Builds an entity's menu from the object the manager exposes under the entity name plus
 * "Factory", which is checked with Ensure.IsNotNull. It calls that object's GetMenuList with the
 * entity and reason, then lets the manager translate the menu before returning it.
 */
using Zalvalin.Basics;
using System.Runtime.Serialization;

namespace Zalvalin.Frame
{
    [DataContract()]
    public class EntityMenuProvider
    {
        private EntityManager Manager;

        public EntityMenuProvider(EntityManager manager)
        {
            Ensure.IsNotNull(manager, "Manager could not be null");
            Manager = manager;
        }

        /// <summary>
        /// reason defaults to null and goes to GetMenuList unchanged.
        /// </summary>
        public IMenu GetEntityMenu(string entityName, WebEntity item, string reason = null)
        {
            if (imenuFields == null)
            {
                imenuFields = TypeUtil.GetFields(typeof(IMenu));
            }
            object factory = TypeUtil.GetValue(Manager, entityName + "Factory");
            Ensure.IsNotNull(factory, "Could not locate factory for " + entityName);
            IMenu menuList = (IMenu)TypeUtil.Invoke(factory, "GetMenuList", entityName, item, reason);
            Manager.Translate(entityName, menuList);
            return menuList;
        }

        private static FieldList imenuFields = null;
    }
}
