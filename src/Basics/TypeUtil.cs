using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Zalvalin.Basics
{
    /// <summary>
    /// Reflection helpers: members by name, method calls by name, shallow copies.
    /// </summary>
    public static class TypeUtil
    {
        /// <summary>
        /// Value of a public property or field; null when the object has no such member.
        /// </summary>
        public static object GetValue(this object obj, string name)
        {
            if (obj == null) return null;
            Type type = obj.GetType();
            PropertyInfo property = type.GetProperties(BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static)
                .FirstOrDefault(p => p.Name == name && p.GetIndexParameters().Length == 0);
            if (property != null) return property.GetValue(obj, null);
            FieldInfo field = type.GetField(name, BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static);
            return field == null ? null : field.GetValue(obj);
        }

        /// <summary>
        /// Calls the public method whose parameters fit the arguments; null fits any reference type.
        /// </summary>
        public static object Invoke(this object obj, string method, params object[] args)
        {
            if (args == null) args = new object[] { null };
            foreach (MethodInfo info in obj.GetType().GetMethods(BindingFlags.Public | BindingFlags.Instance))
            {
                if (info.Name != method || !Fits(info.GetParameters(), args)) continue;
                return info.Invoke(obj, args);
            }
            throw new MissingMethodException(obj.GetType().FullName, method);
        }

        private static bool Fits(ParameterInfo[] parameters, object[] args)
        {
            if (parameters.Length != args.Length) return false;
            for (int i = 0; i < args.Length; i++)
            {
                Type type = parameters[i].ParameterType;
                if (args[i] == null ? type.IsValueType && Nullable.GetUnderlyingType(type) == null : !type.IsInstanceOfType(args[i])) return false;
            }
            return true;
        }

        /// <summary>
        /// Copy of the object's fields; deep also copies the members that are ICloneable.
        /// </summary>
        public static object Clone(object obj, bool deep)
        {
            object copy = typeof(object).GetMethod("MemberwiseClone", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(obj, null);
            if (deep)
            {
                for (Type type = obj.GetType(); type != null; type = type.BaseType)
                {
                    foreach (FieldInfo field in type.GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly))
                    {
                        ICloneable value = field.GetValue(obj) as ICloneable;
                        if (value != null && !(value is string)) field.SetValue(copy, value.Clone());
                    }
                }
            }
            return copy;
        }

        /// <summary>
        /// The public instance properties of a type (no indexers), in declaration order.
        /// </summary>
        public static MembersList GetMembers(Type type)
        {
            MembersList list = new MembersList();
            foreach (PropertyInfo property in type.GetProperties(BindingFlags.Public | BindingFlags.Instance))
            {
                if (property.GetIndexParameters().Length == 0 && !list.ContainsKey(property.Name)) list.Add(property.Name, property);
            }
            return list;
        }

        public static TypeCode GetTypeCode(Type type)
        {
            return Type.GetTypeCode(type);
        }

        /// <summary>
        /// The type of that full name in the assembly; null when it has none.
        /// </summary>
        public static Type GetType(Assembly assembly, string fullName)
        {
            return assembly.GetType(fullName, false);
        }

        /// <summary>
        /// Names of the properties and fields of a type, its interfaces' included.
        /// </summary>
        public static FieldList GetFields(Type type)
        {
            FieldList list = new FieldList();
            foreach (Type t in new[] { type }.Concat(type.GetInterfaces()))
            {
                foreach (MemberInfo member in t.GetMembers(BindingFlags.Public | BindingFlags.Instance))
                {
                    if ((member is PropertyInfo || member is FieldInfo) && !list.Contains(member.Name)) list.Add(member.Name);
                }
            }
            return list;
        }
    }

    /// <summary>
    /// Members by name, in the order they were added.
    /// </summary>
    public class MembersList : Dictionary<string, MemberInfo>
    {
        public static Type GetMemberType(MemberInfo member)
        {
            PropertyInfo property = member as PropertyInfo;
            return property != null ? property.PropertyType : ((FieldInfo)member).FieldType;
        }
    }

    public class FieldList : List<string>
    {
    }
}
