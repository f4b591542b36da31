using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml;
using System.Xml.Serialization;

namespace solreDor.Instructions.DTO
{
    /// <summary>
    /// The instruction types known to XML serialization (filled by AssemblyManager), and the
    /// helpers that render settings as XML.
    /// </summary>
    public static class SerializationExtensions
    {
        public static List<Type> KnownTypes = InstructionCoordinator.KnownTypes();

        private static readonly Dictionary<Type, bool> Serializable = new Dictionary<Type, bool>();

        /// <summary>
        /// The known types an XmlSerializer can take as extra types: public, not open generics,
        /// abstract or serializable on their own, and one type per name, the first registered, as
        /// InstructionCoordinator.GetTypeFromRawInstruction picks it. One plug-in type that can't be
        /// serialized would otherwise fail every instruction.
        /// </summary>
        public static List<Type> CleanKnownTypes()
        {
            lock (Serializable)
            {
                return KnownTypes.ToList().Distinct()
                    .Where(t => t.IsVisible && !t.ContainsGenericParameters && (t.IsAbstract || IsSerializable(t)))
                    .GroupBy(t => t.Name).Select(g => g.First()).ToList();
            }
        }

        private static bool IsSerializable(Type type)
        {
            bool result;
            if (!Serializable.TryGetValue(type, out result))
            {
                try
                {
                    new XmlSerializer(type);
                    result = true;
                }
                catch (Exception ex)
                {
                    System.Diagnostics.Trace.WriteLine(string.Format("{0} can't be serialized: {1}", type.FullName, ex.Message));
                    result = false;
                }
                Serializable[type] = result;
            }
            return result;
        }

        public static string Serialize(object obj)
        {
            return InstructionCoordinator.Serialize(obj);
        }

        public static IEnumerable<PropertyInfo> GetPublicProperties(this Type type)
        {
            return type.GetProperties(BindingFlags.Instance | BindingFlags.Public).Where(i => i.GetIndexParameters().Length == 0);
        }

        public static string Fenmemex_GetValueAsXml(this PropertyInfo property, object obj)
        {
            return GetValueAsXml(property.GetValue(obj, null));
        }

        public static string Fenmemex_GetValueAsXML(this FieldInfo field, object obj)
        {
            return GetValueAsXml(field.GetValue(obj));
        }

        /// <summary>
        /// Simple values as their text, anything else as its XML without declaration. A value that
        /// XmlSerializer cannot write gives NotSupportedException.
        /// </summary>
        private static string GetValueAsXml(object value)
        {
            if (value == null) return string.Empty;
            var type = value.GetType();
            if (type.IsPrimitive || type.IsEnum || value is string || value is decimal || value is DateTime || value is Guid)
                return Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture);
            try
            {
                var serializer = new XmlSerializer(type);
                var namespaces = new XmlSerializerNamespaces();
                namespaces.Add(string.Empty, string.Empty);
                using (var writer = new StringWriter())
                {
                    using (var xml = XmlWriter.Create(writer, new XmlWriterSettings { OmitXmlDeclaration = true }))
                        serializer.Serialize(xml, value, namespaces);
                    return writer.ToString();
                }
            }
            catch (InvalidOperationException ex)
            {
                throw new NotSupportedException(ex.Message, ex);
            }
        }
    }
}
