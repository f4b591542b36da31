using System;
using Newtonsoft.Json;

namespace solreDor.Instructions.Helpers
{
    /// <summary>
    /// Objects as JSON text and back, as the download spider keeps its queue file (and errors).
    /// </summary>
    public static class Serializer
    {
        public static string Serialize(object obj)
        {
            return JsonConvert.SerializeObject(obj, Formatting.Indented);
        }

        public static object Deserialize(Type type, string json)
        {
            return JsonConvert.DeserializeObject(json, type);
        }

        /// <summary>
        /// Objects as XML text and back (XmlSerializer), as the migration keeps its envelope files.
        /// </summary>
        public static string ToXmlString(object obj)
        {
            using (var writer = new System.IO.StringWriter())
            {
                new System.Xml.Serialization.XmlSerializer(obj.GetType()).Serialize(writer, obj);
                return writer.ToString();
            }
        }

        public static object FromXmlString(Type type, string xml)
        {
            using (var reader = new System.IO.StringReader(xml))
                return new System.Xml.Serialization.XmlSerializer(type).Deserialize(reader);
        }
    }
}
