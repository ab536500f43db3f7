/*
 * Resolves the access level needed for a named service operation and caches it in one shared table
 * whose keys ignore case. A lookup checks the table first, which starts with five fixed entries.
 * On a miss it reflects over the service type or types for a public method of that name and reads
 * the Level member of its access-level attribute. Only levels found on an attribute are cached, so
 * an operation without one falls back to AccessLevel.User and is reflected again on every call.
 */
using System;
using System.Collections.Generic;
using System.Reflection;


namespace Zalvalin.Frame
{
    /// <summary>
    /// Keys compare case-insensitively in the current culture, so "login" and "LOGIN" both hit the
    /// Login entry.
    /// </summary>
    public class AccessLevelProvider : SortedList<string, AccessLevel>
    {
        private AccessLevelProvider()
            : base(StringComparer.CurrentCultureIgnoreCase)
        {
            this.Add("GetEntityMembers", AccessLevel.NoAuth);
            this.Add("Login", AccessLevel.NoAuth);
            this.Add("GetData", AccessLevel.NoAuth);
            this.Add("PostData", AccessLevel.NoAuth);
            this.Add("ExecuteQuery", AccessLevel.SuperAdmin);
        }

        /// <summary>
        /// Created on the first read of Instanz and then shared by all GetAccessLevel calls, which
        /// also use it as their lock object.
        /// </summary>
        private static AccessLevelProvider _instanz = null;
        internal static AccessLevelProvider Instanz
        {
            get
            {
                if (_instanz == null)
                {
                    _instanz = new AccessLevelProvider();
                }
                return _instanz;
            }
        }


        public static AccessLevel GetAccessLevel(string operation, Type serviceType, Type accesslevelType = null)
        {
            lock (Instanz)
            if (Instanz.ContainsKey(operation))
                return Instanz[operation];

            AccessLevel accessLevel = AccessLevel.User;
            // FlattenHierarchy together with Static also finds public static methods declared on
            // base types.
            MethodInfo method = serviceType.GetMethod(operation, BindingFlags.FlattenHierarchy | BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static);
            if (method != null)
            {
                if (accesslevelType == null)
                    accesslevelType = typeof(AccessLevelAttribute);
                var attributes = method.GetCustomAttributes(accesslevelType, true);
                if (attributes.Length > 0)
                {
                    // The level is read from the first matching attribute's Level member. The
                    // attribute type defaults to AccessLevelAttribute, so any attribute type a
                    // caller supplies needs a member of that name.
                    accessLevel = (AccessLevel)Zalvalin.Basics.TypeUtil.GetValue(attributes[0], "Level");
                    lock (Instanz)
                    {
                        // Checked again under the lock because another caller may have added the
                        // key since the first check, and Add throws on an existing key.
                        if (!Instanz.ContainsKey(operation))
                            Instanz.Add(operation, accessLevel);
                    }
                }
            }

            return accessLevel;
        }


        public static AccessLevel GetAccessLevel(string operation, Type[] serviceTypes, Type accesslevelType = null)
        {
            lock (Instanz)
            if (Instanz.ContainsKey(operation))
                return Instanz[operation];

            AccessLevel accessLevel;
            foreach (var serviceType in serviceTypes)
            {
                // Service types are tried in order and the first whose method carries the
                // attribute decides. This GetMethod overload finds public methods only.
                MethodInfo method = serviceType.GetMethod(operation);
                if (method != null)
                {
                    if (accesslevelType == null)
                        accesslevelType = typeof(AccessLevelAttribute);
                    var attributes = method.GetCustomAttributes(accesslevelType, true);
                    if (attributes.Length > 0)
                    {
                        accessLevel = (AccessLevel)Zalvalin.Basics.TypeUtil.GetValue(attributes[0], "Level");
                        lock (Instanz)
                        {
                            if (!Instanz.ContainsKey(operation))
                                Instanz.Add(operation, accessLevel);
                        }
                        return accessLevel;
                    }
                }
            }

            accessLevel = AccessLevel.User;
            return accessLevel;
        }

    }

    public class AccessLevelAttribute : Attribute
    {
        public AccessLevel Level = AccessLevel.User;
        public AccessLevelAttribute()
        {
        }
        public AccessLevelAttribute(AccessLevel level)
        {
            Level = level;
        }
    }
}
