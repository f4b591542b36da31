/*
 * A sorted dictionary stored as XML, with each entry as an item element whose key and value
 * elements wrap the XmlSerializer output for the key and the value. SaveToString and SaveToFile
 * produce that form through WriteXml. LoadFromFile renames two prefixed attributes in the text and
 * then fills a new dictionary with ReadXmlDoc. ReadXml serves XmlSerializer when it deserializes
 * this type.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.IO;
using System.Xml.Serialization;
using System.Xml.Schema;

namespace Installer.Spider
{
    [Serializable]
    public class SDictionary<TKey, TValue> : SortedDictionary<TKey, TValue>, IXmlSerializable
    {
        public SDictionary() { }

        /// <summary>
        /// Returning null is the usual IXmlSerializable answer; no schema is described.
        /// </summary>
        public XmlSchema GetSchema() { return null; }

        /// <summary>
        /// Reads with ReadXmlDoc, which takes each key and value as the nested element WriteXml
        /// writes.
        /// </summary>
        public static SDictionary<TKey, TValue> LoadFromFile(string path)
        {
            string rawXml = File.ReadAllText(path);
            var doc = DesearializeDictionary(rawXml);
            var dictionary = new SDictionary<TKey, TValue>() { };
            dictionary.ReadXmlDoc(doc);
            return dictionary;
        }
        
                // kludge to remove sys.serial.	NameSpace
        public static XmlDocument DesearializeDictionary(string rawXml)
        {
            XmlDocument doc = new XmlDocument();
            doc.XmlResolver = null;
            // Both replacements rename z-prefixed Id and Items attributes whose value starts with
            // i to the unprefixed names x-Id and x-Items, so LoadXml does not need the z prefix
            // declared.
            rawXml = rawXml.Replace("z:Id=\"i", "x-Id=\"i");
            rawXml = rawXml.Replace("z:Items=\"i", "x-Items=\"i");
            doc.LoadXml(rawXml);
            return doc;
        }

        public void ReadXmlDoc(XmlDocument doc)
        {
            XmlSerializer keySerializer = new XmlSerializer(typeof(TKey));
            XmlSerializer valueSerializer = new XmlSerializer(typeof(TValue));

            // Only item elements directly under the document element are read; other children are
            // skipped.
            XmlNodeList itemsNodes = doc.DocumentElement.SelectNodes("item");

            foreach (XmlNode itemNode in itemsNodes)
            {
                XmlNode keyNode = itemNode.SelectSingleNode("key");
                // InnerXml is the serialized TKey element; an item with no key element throws.
                TKey key = (TKey)keySerializer.Deserialize(new StringReader(keyNode.InnerXml));

                XmlNode valueNode = itemNode.SelectSingleNode("value");
                TValue value = (TValue)valueSerializer.Deserialize(new StringReader(valueNode.InnerXml));

                // Add throws on a key already present, so a file with a duplicate key stops
                // partway, keeping the entries read before it.
                this.Add(key, value);
            }
        }

        public void ReadXml(System.Xml.XmlReader reader)
        {
            var keySerializer = new XmlSerializer(typeof(TKey));
            var valueSerializer = new XmlSerializer(typeof(TValue));
            // An empty wrapper element has no end tag, so after stepping past it the method must
            // return before looking for items or an end element.
            var wasEmpty = reader.IsEmptyElement;
            reader.Read();
            if (wasEmpty)
                return;
            
            // Each pass consumes one whole item, and MoveToContent skips whitespace, so the loop
            // stops at the wrapper's end tag, which the last line consumes.
            while (reader.NodeType != System.Xml.XmlNodeType.EndElement)
            {
                reader.ReadStartElement("item");

                reader.ReadStartElement("key");
                var key = (TKey)keySerializer.Deserialize(reader);
                reader.ReadEndElement();

                reader.ReadStartElement("value");
                var value = (TValue)valueSerializer.Deserialize(reader);
                reader.ReadEndElement();

                this.Add(key, value);
                reader.ReadEndElement();

                reader.MoveToContent();
            }

            reader.ReadEndElement();
		}
        
        public void WriteXml(System.Xml.XmlWriter writer)
        {
            var keySerializer = new XmlSerializer(typeof(TKey));
            var valueSerializer = new XmlSerializer(typeof(TValue));

            // Keys enumerate in sorted order, so the XML lists entries by ascending key.
            foreach (TKey key in this.Keys)
            {
                writer.WriteStartElement("item");

                writer.WriteStartElement("key");
                // The serializer writes its own element for the key inside key; that nested
                // element is what both readers expect.
                keySerializer.Serialize(writer, key);
                writer.WriteEndElement();

                writer.WriteStartElement("value");
                TValue value = this[key];
                valueSerializer.Serialize(writer, value);
                writer.WriteEndElement();

                writer.WriteEndElement();
            }
        }
        
        public void SaveToFile(string filePath)
        {
            System.IO.File.WriteAllText(filePath, SaveToString());
        }

        /// <summary>
        /// A failure to serialize is thrown, so SaveToFile writes nothing.
        /// </summary>
        public string SaveToString()
        {
            System.IO.StringWriter sw = null;
            XmlTextWriter textWriter = null;
            string output = string.Empty;
            try
            {
                // XmlSerializer on this IXmlSerializable type writes a root element and calls
                // WriteXml for its content.
                XmlSerializer xs = new XmlSerializer(GetType());
                sw = new System.IO.StringWriter();
                xs.Serialize(sw, this);
                textWriter = new XmlTextWriter(sw);
                output = sw.ToString();
            }
            finally
            {
                if (sw != null)
                {
                    sw.Close();
                    sw.Dispose();
                }
                if (textWriter != null)
                    textWriter.Close();
            }
            return output;
        }
    }
}
