/*
 * Declares the AppUser entity, its list type and the factory that maps it to the AppUser table,
 * plus the "People" find pool over customers and users and the find factory that supplies it. Each
 * property reads and writes a named value of the entity, and the factory's Properties entries tie
 * those names to columns. The find factory attaches a PeoplePool only when a Find asks for that
 * pool by name and has none yet.
 */
using System;
using System.Runtime.Serialization;
using Zalvalin.Frame;

namespace Example
{
    /// <summary>
    /// A user of the service; Level is an AccessLevel, lower meaning more rights.
    /// </summary>
    [DataContract]
    public class AppUser : WebEntity
    {
        /// <summary>
        /// The setter is empty, so the name stays fixed whatever a caller assigns.
        /// </summary>
        public override string EntityName { get { return "AppUser"; } set { } }
        public override string VTitle { get { return LoginName; } set { } }

        [DataMember] public long? AppUserId { get { return (long?)this["AppUserId"]; } set { this["AppUserId"] = value; } }
        [DataMember] public string LoginName { get { return (string)this["LoginName"]; } set { this["LoginName"] = value; } }
        /// <summary>
        /// Password has no DataMember attribute, so data-contract serialization leaves it out, and
        /// the factory registers no property for it; it is still read and written through the
        /// entity's indexer.
        /// </summary>
        public string Password { get { return (string)this["Password"]; } set { this["Password"] = value; } }
        [DataMember] public int? Level { get { return (int?)this["Level"]; } set { this["Level"] = value; } }
    }

    [DataContract]
    public class AppUserList : WebEntityList<AppUser>
    {
        public override string EntityName { get { return "AppUser"; } set { } }
    }

    public class AppUserFactory : WebEntityFactory<AppUser, AppUserList>
    {
        public AppUserFactory(EntityManager manager) : base(manager)
        {
            TableName = "AppUser";
            Fields = new[] { "AppUserId" };
            Properties.Add("AppUserId", "Int64", "AppUserId", "INTEGER", null, null);
            Properties.Add("LoginName", "String", "LoginName", "VARCHAR", null, null);
            Properties.Add("Level", "Int32", "Level", "INT", null, null);
        }

        public override AppUser CreateEntity()
        {
            AppUser entity = new AppUser();
            // The manager's handler lets the entity reach its manager; unlike CustomerFactory, no
            // property change handlers are attached here.
            entity.AquireEntityManager += Manager.AquireEntityManager;
            return entity;
        }
    }

    /// <summary>
    /// The find pool "People": customers and users.
    /// </summary>
    public class PeoplePool : FindPool
    {
        public PeoplePool() : base("People")
        {
            AddEntity("Customer");
            AddEntity("AppUser");
        }
    }

    public class ExampleFindFactory : FindFactory
    {
        public ExampleFindFactory(EntityManager manager) : base(manager)
        {
        }

        public override void OnGetFindPool(Find item)
        {
            // The pool is set only when none is set yet and the name matches exactly, so an
            // existing pool or any other name passes to the base handler unchanged.
            if (item.FindPool == null && item.PoolName == "People") item.FindPool = new PeoplePool();
            base.OnGetFindPool(item);
        }
    }
}
