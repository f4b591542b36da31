/*
 * Turns objects into XML text and back with XmlSerializer, passing the known types from
 * DTO.SerializationExtensions so that derived instruction types can be written and read.
 * Serializers are built once for each root type and known-type list, and kept in a shared static
 * list guarded by a lock. When the target type is not given, as when reading a file, the XML root
 * element name is read first to choose the type, and then the text is deserialized with it.
 * Serialized output is the serializer's stream bytes decoded as UTF-8.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.Serialization;
using solreDor.Instructions.DTO;

namespace solreDor.Instructions
{
    public class InstructionCoordinator
    {

        [XmlIgnore]
        [DontCopy]
        public static Dictionary<Type, List<Type>> AvailableGUIs = new Dictionary<Type, List<Type>>();
        // A serializer built with extra types is not cached by the framework, and each one loads an
        // assembly of its own: one is kept for each type and set of extra types.
        private static readonly List<KeyValuePair<Type[], XmlSerializer>> Serializers = new List<KeyValuePair<Type[], XmlSerializer>>();
        /// <summary>
        /// The key is the root type followed by the known types in order, and lookup compares whole
        /// sequences. The same types in a different order therefore build and store a second
        /// serializer. The search is linear and runs inside the lock.
        /// </summary>
        private static XmlSerializer GetSerializer(Type type, Type[] knownTypes)
        {
            var key = new[] { type }.Concat(knownTypes).ToArray();
            lock (Serializers)
            {
                // When nothing matches, FirstOrDefault yields a default pair whose Value is null,
                // which triggers building and storing a new serializer.
                var found = Serializers.FirstOrDefault(i => i.Key.SequenceEqual(key)).Value;
                if (found == null) Serializers.Add(new KeyValuePair<Type[], XmlSerializer>(key, found = new XmlSerializer(type, knownTypes)));
                return found;
            }
        }
        /// <summary>
        /// If the XML cannot be parsed, the error is only traced and the root name stays empty, so
        /// the lookup below normally falls through to AbstractInstruction.
        /// </summary>
        public static Type GetTypeFromRawInstruction(string xml)
        {
            XmlDocument doc = new XmlDocument();
            // With no resolver, external DTDs and entities referenced by the text are not fetched.
            doc.XmlResolver = null;
            string rootName = string.Empty;
            try
            {
                doc.LoadXml(xml);
                rootName = doc.DocumentElement.LocalName;
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.WriteLine(ex.Message);
            }
            // InstructionBatch is matched by name before the known-type list is searched.
            if (rootName == "InstructionBatch")
                return typeof(InstructionBatch);
            // Matching uses the simple type name without its namespace. If two known types share a
            // name, the first one in the list wins.
            var type = DTO.SerializationExtensions.KnownTypes.FirstOrDefault(i => i.Name == rootName);
            if (type == null)
                return typeof(AbstractInstruction);
            return type;
        }
        internal static List<Type> KnownTypes()
        {
            // Each call returns a new list holding these three types.
            return new List<Type>() {              
                typeof(InstructionBatch),
                typeof(List<AbstractInstruction>),
                typeof(OnTheFlyInstruction)
            };
        }


        public static string Serialize(object obj, Type[] types)
        {

            // CleanKnownTypes come first and caller types after them. Distinct keeps the first
            // occurrence of each type, so the same inputs always give the same order and hit the
            // same cached serializer.
            var allTypes = new List<Type>(DTO.SerializationExtensions.CleanKnownTypes().ToArray());
            if (types != null && types.Length > 0)
                allTypes.AddRange(types);
            var knownTypes = allTypes.Distinct().ToArray();
            // The root type is the runtime type of obj, not the declared one.
            var serializer = GetSerializer(obj.GetType(), knownTypes);
            var value = string.Empty;
            using (var stream = new MemoryStream())
            {
                serializer.Serialize(stream, obj);
                byte[] data = stream.ToArray();
                value = Encoding.UTF8.GetString(data);
            }
            return value;
        }
        public static string Serialize(object obj)
        {
            return InstructionCoordinator.Serialize(obj, null);
        }
       
        /// <summary>
        /// Serializes this instance with only the current clean known types and no extra types;
        /// subclasses may override it.
        /// </summary>
        public virtual string Serialize()
        {
            var serializer = GetSerializer(this.GetType(), DTO.SerializationExtensions.CleanKnownTypes().ToArray());
            var value = string.Empty;
            using (var stream = new MemoryStream())
            {
                serializer.Serialize(stream, this);
                byte[] data = stream.ToArray();
                value = Encoding.UTF8.GetString(data);
            }
            return value;
        }

       /// <summary>
       /// The root element name picks the type. Because the result is cast with "as", it is null
       /// when the deserialized object is not an AbstractInstruction.
       /// </summary>
       public static AbstractInstruction DesearilizeFromFile(string fileName)
        {
            string raw = File.ReadAllText(fileName);
            var t = InstructionCoordinator.GetTypeFromRawInstruction(raw);
            return InstructionCoordinator.Desearilize(t, raw) as AbstractInstruction;
        }

        /// <summary>
        /// This follows the same path as FromString; the new() constraint is not used by the body.
        /// </summary>
        public static T DeserializeString<T>(string rawValue)where T:class, new()
        {            
            return InstructionCoordinator.Desearilize(typeof(T), rawValue) as T;            
        }

        public static T DeserializeFromFile<T>(string filePath)where T:class, new()
        {
            string raw = File.ReadAllText(filePath);            
            return InstructionCoordinator.Desearilize(typeof(T), raw) as T;            
        }

        public static T FromString<T>(string rawValue) where T : class, new()
        {
            return InstructionCoordinator.Desearilize(typeof(T), rawValue) as T;
        }

        public static T FromFile<T>(string filePath) where T : class, new()
        {
            string raw = File.ReadAllText(filePath);
            return InstructionCoordinator.Desearilize(typeof(T), raw) as T;
        }

        /// <summary>
        /// XmlSerializer throws InvalidOperationException when the root element does not match the
        /// type or the XML is malformed.
        /// </summary>
        public static object Desearilize(Type type, string rawValue)
        {            
            // The serializer is taken for the current known types, so assemblies loaded later are
            // picked up.
            var serializer = GetSerializer(type, DTO.SerializationExtensions.CleanKnownTypes().ToArray());
            var reader = XmlReader.Create(new StringReader(rawValue));
            return serializer.Deserialize(reader);           
        }
    }
}
