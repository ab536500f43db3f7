/*
 * Serializes an object to XML text with XmlSerializer and reads such text back into an object of a
 * given type.
 */
using System;
using System.IO;
using System.Xml.Serialization;

namespace Zalvalin.Basics
{
    public static class XmlUtil
    {
        public static string Dump(object obj)
        {
            using (StringWriter writer = new StringWriter())
            {
                // The serializer is built for the runtime type of obj, so a null obj throws before
                // anything is written.
                new XmlSerializer(obj.GetType()).Serialize(writer, obj);
                return writer.ToString();
            }
        }

        public static object Restore(Type type, string xml)
        {
            using (StringReader reader = new StringReader(xml))
            {
                return new XmlSerializer(type).Deserialize(reader);
            }
        }
    }
}
