/*
 * Looks up a factory object on the EntityManager under the member name entityName + "Factory" and
 * passes creation, cloning, assignment, loading, validation and sub-entity queries on to it. Most
 * calls reach the factory through TypeUtil by method name, while GetEntity, ValidateEntity and
 * GetSubEntities cast it to IWebEntityFactory. ExportEntityList writes a FindResult as a
 * semicolon-separated, quoted text file into the folder that GetTempDir picks, and returns a path
 * that starts with "Temp/".
 */
using System;
using System.Linq;
using System.Text;
using Zalvalin.Basics;
using System.IO;
using System.ServiceModel;

namespace Zalvalin.Frame
{
    public class EntityProvider
    {
        static public WebEntity CreateEntity(EntityManager manager, string entityName, WebEntity parent)
        {
            // The factory is found only by naming convention: for entityName "Customer" the
            // manager member "CustomerFactory" is read, so each entity type needs a matching
            // member on the manager.
            object factory = TypeUtil.GetValue(manager, entityName + "Factory");
            WebEntity item = (WebEntity)TypeUtil.Invoke(factory, "CreateEntity", new object[] { parent });
            return item;
        }

        static public WebEntity CloneEntity(EntityManager manager, WebEntity item)
        {
            object factory = TypeUtil.GetValue(manager, item.EntityName + "Factory");
            WebEntity newitem = (WebEntity)TypeUtil.Invoke(factory, "Clone", new object[] { item });
            return newitem;
        }

        static public WebEntity AssignEntity(EntityManager manager, WebEntity item, WebEntity from)
        {
            object factory = TypeUtil.GetValue(manager, item.EntityName + "Factory");
            // The target item, the source item and the flag false are passed to the factory's
            // Assign, and the same target instance is returned, not a new one.
            TypeUtil.Invoke(factory, "Assign", new object[] { item, from, false });
            return item;
        }

        /// <summary>
        /// Parent Entity zuordnen
        /// </summary>
        /// <param name="manager"></param>
        /// <param name="item"></param>
        /// <param name="parent"></param>
        static public WebEntity AssignParentEntity(EntityManager manager, WebEntity item, WebEntity parent)
        {
            object factory = TypeUtil.GetValue(manager, item.EntityName + "Factory");
            // OnCreateEntityAuto runs before OnCreateEntity, and both receive the existing item
            // together with the given parent.
            TypeUtil.Invoke(factory, "OnCreateEntityAuto", new object[] { item, parent });
            TypeUtil.Invoke(factory, "OnCreateEntity", new object[] { item, parent });
            return item;
        }

        static public WebEntity GetEntity(EntityManager manager, string entityName, long id)
        {
            // Any exception is swallowed and yields null, whether it comes from the lookup, the
            // cast to IWebEntityFactory or the load, so a caller cannot tell a missing factory
            // from a missing row.
            try
            {
                IWebEntityFactory factory = (IWebEntityFactory)TypeUtil.GetValue(manager, entityName + "Factory");
                // The id is passed as the only element of the key array, and the first argument is
                // null.
                WebEntity item = factory.GetEntity(null, new object[] { id });
                return item;
            }
            catch { return null; }
        }

        static public ValidationResult ValidateEntity(EntityManager manager, WebEntity item, string reason)
        {
            IWebEntityFactory factory = (IWebEntityFactory)TypeUtil.GetValue(manager, item.EntityName + "Factory");
            ValidationResult result = factory.Validate(item, reason);
            return result;
        }

        /// <summary>
        /// Subentities des übergebenen Entity in der Form VisualItemList zurückgeben
        /// </summary>
        static public VisualItemList GetSubEntities(EntityManager manager, WebEntity item, string reason)
        {
            IWebEntityFactory factory = (IWebEntityFactory)TypeUtil.GetValue(manager, item.EntityName + "Factory");
            VisualItemList result = factory.GetSubEntities(item, reason);
            return result;
        }

        /// <summary>
        /// Liste der Entities in eine einfache CSV-Datei im Temp-Verzeichnis exportieren
        /// Rückgabe Dateiname (ohne Pfadangabe)
        /// </summary>
        static public string ExportEntityList(EntityManager manager, string exportType, FindResult list, EntityFieldList fields)
        {
            string entityName = (string)TypeUtil.GetValue(list, "EntityName");

            // When no field list is passed, the fields that EntityFieldProvider returns for
            // "printdetail" are exported instead.
            if (fields == null)
            {
                EntityFieldProvider ef = new EntityFieldProvider(manager);
                fields = ef.GetEntityMembers(entityName, null, "printdetail");
            }
             
            var tempDir = GetTempDir();
            // The name joins the entity name, the first 10 hex digits of a new GUID and exportType
            // as the extension, e.g. Customer-3f2a9c01b7.csv, so separate exports get separate
            // files.
            string filename = Path.Combine(tempDir, entityName + "-" + Guid.NewGuid().ToString("N").Substring(0, 10) + "." + exportType);
            // Writes in Windows code page 1250 rather than UTF-8, and false replaces any existing
            // file instead of appending to it.
            using (StreamWriter file = new StreamWriter(filename, false, Encoding.GetEncoding(1250)))
            {
                int n = 0;
                foreach (EntityField field in fields)
                {
                    // Hidden fields are skipped here and in every row, so header and data columns
                    // stay aligned.
                    if (!field.Visible) continue;
                    if (n > 0) file.Write(";");
                    file.Write("\"" + manager.Translate(field.Name, entityName, null) + "\"");
                    n++;
                }
                file.WriteLine();

                foreach (WebEntity item in list.Items)
                {
                    n = 0;
                    foreach (EntityField field in fields)
                    {
                        if (!field.Visible) continue;
                        object value = null;
                        // A stored entry named field.Name + "-Display" takes priority over the
                        // property value and skips the selection lookup.
                        if (item.Contains(field.Name + "-Display")) value = item[field.Name + "-Display"];
                        else
                        {
                            value = TypeUtil.GetValue(item, field.Name);
                            if (field.SelectionValues != null)
                            {
                                // Enum members are offered as their numbers, so they are matched as numbers.
                                string found = Convert.ToString(value is Enum ? Convert.ToInt32(value) : value);
                                foreach (SelectionValue sel in field.SelectionValues)
                                {
                                    // A match on an IVisualItem's VItemId takes its text but keeps
                                    // scanning, so a later match can replace it, while a plain
                                    // value match stops at once; if nothing matches, the raw value
                                    // stays.
                                    if (sel.Value is IVisualItem && Convert.ToString(((IVisualItem)sel.Value).VItemId) == found)
                                    {
                                        value = sel.Text;
                                    }
                                    else if (Convert.ToString(sel.Value) == found)
                                    {
                                        value = sel.Text;
                                        break;
                                    }
                                }
                            }
                        }
                        // Null becomes an empty cell, and any other non-string value is converted
                        // with Convert.ToString.
                        if (value == null) value = "";
                        else
                        if (!(value is string)) value = Convert.ToString(value);

                        if (n > 0) file.Write(";");
                        if (((string)value).Contains('"'))
                        {
                            // Embedded quotes are doubled, so the value 5" pipe is written as "5""
                            // pipe".
                            value = ((string)value).Replace("\"", "\"\"");
                        }
                        file.Write("\"" + value.ToString() + "\"");
                        n++;
                    }
                    file.WriteLine();
                }

            }
            // A relative Temp/ name is returned whichever candidate folder GetTempDir chose.
            return "Temp/" + Path.GetFileName(filename);
        }

        /// <summary>
        /// Ausgabepfad
        /// </summary>
        static public string GetTempDir()
        {
            var basedir = AppDomain.CurrentDomain.BaseDirectory;
            // The candidates are tried in this order relative to the application base directory,
            // and the first one that exists wins.
            var checkdirs = new string[] { "Temp", @"..\Temp", @"..\WelloWeb\Temp", @"..\WelloWebApp\Temp" };
            // This is the fallback when no candidate exists, and it is returned without being
            // created.
            var tempDir = Path.Combine(basedir, "Temp");
            foreach (var xdir in checkdirs)
            {
                var dir = Path.Combine(basedir, xdir);
                if (Directory.Exists(dir))
                {
                    tempDir = dir;
                    break;
                }
            }
            return tempDir;
        }
    }
}
