/*
 * Provides the serializable visual-item types and a known-type lookup for data contract
 * serialization. VisualItem copies the visible fields of any IVisualItem, and VisualItemList
 * gathers items one by one or from web entity lists. KnownTypeProvider builds one shared list of
 * the non-generic [DataContract] types found in loaded assemblies. It keeps static state across
 * calls: the registered assemblies, the type list, and a flag so that DLLs in the Bin folder are
 * loaded only once. ResolveType reads the type list, so GetKnownTypes must have run first.
 */
namespace Zalvalin.Frame
{
    using System;
    using System.Collections;
    using System.Xml.Serialization;

    using System.Runtime.Serialization;
    using System.Collections.Generic;
    using System.Linq;
    using System.Reflection;
    using System.IO;

    [DataContract]
    public class VisualItem : IVisualItem
    {
        /// <summary>
        /// Copies the visible fields of the source. VItems is never copied, so the copy has no
        /// children, while VParent still points to the source's parent. A null source yields an
        /// item with all fields unset.
        /// </summary>
        public VisualItem(IVisualItem item)
        {
            if (item != null)
            {
                this.EntityName = item.EntityName;
                this.IsBalloon = item.IsBalloon;
                this.IsListItem = item.IsListItem;
                this.VContent = item.VContent;
                this.VDescription = item.VDescription;
                this.VImageName = item.VImageName;
                this.VItemId = item.VItemId;
                this.VItems = null; 
                this.VParent = item.VParent;
                this.VSubtitle = item.VSubtitle;
                this.VTitle = item.VTitle;
            }

        }

        [DataMember]
        public string EntityName { get; set; }

        [DataMember]
        public bool? IsBalloon { get; set; }

        [DataMember]
        public bool? IsListItem { get; set; }

        [DataMember]
        public string VContent { get; set; }

        [DataMember]
        public string VDescription { get; set; }

        [DataMember]
        public string VImageName { get; set; }

        [DataMember]
        public long? VItemId { get; set; }

        [DataMember]
        public IVisualItemList VItems { get; set; }

        [DataMember]
        public IVisualItem VParent { get; set; }

        [DataMember]
        public string VSubtitle { get; set; }

        [DataMember]
        public string VTitle { get; set; }

        private string _VData;

        [DataMember]
        public virtual string VData
        {
            get { return _VData; }
            set { _VData = value; }
        }
    }

    [DataContract]
    public class VisualItemList : IVisualItemList
    {
        public VisualItemList()
            : base()
        {
        }

        public VisualItemList(IWebEntityList list)
            : base()
        {
            Add(list);
        }


        [DataMember]
        public string EntityName
        {
            // Taken from the first item, or null when the list is empty; assigning has no effect.
            get { return Items.Count > 0 ? _Items[0].EntityName : null; }
            set { } // nop, setting the value has no effect
        }

        private List<IVisualItem> _Items = null;        

        [DataMember]
        public IList<IVisualItem> Items
        {
            get
            {
                // Created on first read, so Items never returns null, even after null was
                // assigned.
                if (_Items == null)
                    _Items = new List<IVisualItem>();
                return _Items;
            }
            // Assigning copies the given items into a new list, so later changes to the source
            // collection do not affect this one.
            set { _Items = value == null ? null : new List<IVisualItem>(value); }
        }


        [DataMember]
        public int Count
        {
            // Read from Items; assigning has no effect.
            get { return Items.Count; }
            set { }
        }

        [DataMember]
        public bool IsList { get; set; }

        public void Add(IVisualItem item)
        {
            this.Items.Add(item);
        }

        public void Add(IWebEntityList list)
        {
            // Adds each entity of the list itself, unlike AddAsVisualItems, which adds VisualItem
            // copies.
            foreach (WebEntity e in list.WebEntities)
            {
                this.Add(e);
            }
        }

        public void Add(WebEntity[] list)
        {
            foreach (WebEntity e in list)
            {
                this.Add(e);
            }
        }

        /// <summary>
        /// call this when you know the items are of type IVisualItem and you need
        /// a list of items cast to the full base type IVisualItem
        /// </summary>
        /// <param name="list"></param>
        public void AddAsVisualItems(WebEntity[] list)
        {
            foreach (WebEntity e in list)
            {
                // Each copy is made by the VisualItem constructor, so child items are dropped.
                this.Add(new VisualItem(e));
            }
        }

        public void Clear()
        {
            this.Items.Clear();
        }

      
    }

    public static class KnownTypeProvider
    {

        private static List<Type> types = null;
        private static List<Assembly> assemblies = null;
        private static bool preLoaded = false;

        public static IEnumerable<Type> GetKnownTypes(ICustomAttributeProvider provider)
        {
            // The count taken before registering marks where newly added assemblies begin; only
            // those are scanned below.
            int numAssemblies = Assemblies.Count;
            RegisterAssembly(typeof(Zalvalin.Frame.WebEntity).Assembly);

            MethodInfo methodInfo = provider as MethodInfo;
            if (methodInfo != null)
            {
                if (methodInfo.ReturnType != null)
                {
                    RegisterAssembly(methodInfo.ReturnType.Assembly);
                }

                foreach (ParameterInfo paramInfo in methodInfo.GetParameters())
                {
                    RegisterAssembly(paramInfo.ParameterType.Assembly);
                }
            }

            // Runs only on the first call and may load more assemblies into the domain before they
            // are listed.
            PreLoadAssemblies();
            foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                if (IsAssemblyIgnored(assembly))
                {
                    continue;
                }

                RegisterAssembly(assembly);
            }

            // The first call scans every registered assembly, and later calls scan only the new
            // ones. For example, with 3 assemblies known before and 5 after, indices 3 and 4 are
            // scanned.
            if (types == null || numAssemblies != Assemblies.Count)
            {
                if (types == null)
                    types = new List<Type>();

                for (int i = numAssemblies; i < Assemblies.Count; i++)
                {
                    var assembly = Assemblies[i];

                    var exportedTypes = assembly.GetExportedTypes();
                    foreach (Type type in exportedTypes)
                    {
                        // With inherit set to false, a type counts only if it carries
                        // [DataContract] itself. Generic types and types already listed are
                        // skipped.
                        var customAttributes = type.GetCustomAttributes(typeof(DataContractAttribute), false);
                        if ((customAttributes != null))
                        {
                            if ((customAttributes.Length != 0))
                            {
                                if (!type.IsGenericType && !types.Contains(type))
                                {
                                    types.Add(type);
                                }
                            }
                        }
                    }

                }
            }


            // The same shared list is returned on every call, so callers also see types that later
            // calls add.
            return types;
        }

        public static Type ResolveType(string className)
        {
            // Matches the simple type name, not the namespace, so the first listed type with that
            // name wins.
            foreach (Type t in types)
            {
                if (t.Name == className)
                    return t;
            }

            return null;
        }


        public static void RegisterAssembly(Assembly assembly)
        {
            // Assemblies are kept in registration order without duplicates; GetKnownTypes relies
            // on that order to find the new ones.
            if (Assemblies.Contains(assembly))
                return;

            Assemblies.Add(assembly);
        }

        private static List<Assembly> Assemblies
        {
            get
            {
                if (assemblies == null)
                    assemblies = new List<Assembly>();
                return assemblies;
            }
        }

        private static void PreLoadAssemblies()
        {
            if (preLoaded)
                return;

            try
            {
                // Looks for a Bin folder under the application base directory; a missing folder
                // yields no files.
                string folder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Bin");
                DirectoryInfo info = new DirectoryInfo(folder);
                FileInfo[] files = info.Exists ? info.GetFiles("*.dll", SearchOption.TopDirectoryOnly) : new FileInfo[0];
                foreach (FileInfo file in files)
                {
                    string filePath = file.FullName;
                    AssemblyName name;
                    try { name = System.Reflection.AssemblyName.GetAssemblyName(filePath); }
                    catch (BadImageFormatException) { continue; } // a native DLL holds no types
                    // A DLL is loaded only when no assembly already in the domain matches its
                    // name.
                    if (!AppDomain.CurrentDomain.GetAssemblies().Any((Assembly assembly) => AssemblyName.ReferenceMatchesDefinition(name, assembly.GetName())))
                    {
                        Assembly.Load(name);
                    }

                }
            }
            finally
            {
                // Set in finally, so a failure during loading is not retried on later calls; the
                // exception itself still propagates.
                preLoaded = true;
            }
        }

        /// <summary>
        /// returns true if the assembly can be ignored in terms of [DataContract] scanning
        /// </summary>
        /// <param name="assembly"></param>
        public static bool IsAssemblyIgnored(Assembly assembly)
        {
            // Dynamic assemblies and those whose full name starts with one of the listed prefixes,
            // such as System or mscorlib, are skipped when scanning the domain. They can still be
            // registered through a method's return and parameter types.
            return assembly.IsDynamic || Zalvalin.Basics.Zeichen.StartsWith(assembly.FullName, "System")
                                 || Zalvalin.Basics.Zeichen.StartsWith(assembly.FullName, "Microsoft.")
                                 || Zalvalin.Basics.Zeichen.StartsWith(assembly.FullName, "mscorlib")
                                 || Zalvalin.Basics.Zeichen.StartsWith(assembly.FullName, "SMDiagnostics")
                                 || Zalvalin.Basics.Zeichen.StartsWith(assembly.FullName, "Subsembly.");
        }
    }
}
