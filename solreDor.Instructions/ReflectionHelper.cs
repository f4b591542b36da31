using System;
using System.Linq;
using System.Reflection;

namespace solreDor.Instructions
{
    /// <summary>
    /// Helper functions for reflection.
    /// </summary>
    public class ReflectionHelper
    {

        /// <summary>
        /// Copy all the properties from one object to the other.
        /// Just values, names have to be the same to be copied.
        /// </summary>
        /// <param name="outObject"></param>
        /// <param name="inObject"></param>
        public static object CopyProperties(object outObject, object inObject)
        {
            // This overload ignores DontCopyAttribute, so every public property of the source is
            // attempted.
            return CopyProperties(outObject, inObject, false);
        }

        /// <summary>
        /// Copy all the properties from one object to the other.
        /// Just values, names have to be the same to be copied.
        /// If a values has the attribute DontCopyAttribute then ingnore the value.
        /// </summary>
        /// <param name="outObject"></param>
        /// <param name="inObject"></param>
        /// <param name="considerDontCopyAttribute"></param>
        public static object CopyProperties(object outObject,
                                          object inObject,
                                          bool considerDontCopyAttribute)
        {
            // A null inObject or outObject throws here, before any property is copied.
            var inType = inObject.GetType();
            var outType = outObject.GetType();
            var inProperties = inType.GetProperties();

            // Properties are matched on the destination by name only; a type mismatch makes
            // SetValue throw, and the catch below skips it.
            foreach (var prop in inProperties)
            {

                if (considerDontCopyAttribute)
                {
                    var attrs = prop.GetCustomAttributes(typeof(DontCopyAttribute), true);
                    if (attrs.Length > 0)
                        continue;
                }

                // If the getter throws, the error is logged, value stays null, and that null is
                // still written to the destination.
                object value = null;
                try
                {
                    var type = prop.PropertyType;
                    value = prop.GetValue(inObject, null);
                    // TrimEnd strips any trailing '`' or '1' characters, so "EnumProp`1" becomes
                    // "EnumProp". The wrapper is then replaced by its inner Value.
                    if (type.IsGenericType
                        && type.Name.TrimEnd("`1".ToCharArray()).Equals("EnumProp"))
                    {
                        var valueProperty = type.GetProperty("Value");
                        value = valueProperty.GetValue(value, null);
                    }

                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex.Message);
                }

                try
                {
                    // When the destination has no property of that name, outProp is null and the
                    // exception is caught, so the name is skipped.
                    var outProp = outType.GetProperty(prop.Name);
                    outProp.SetValue(outObject, value, null);
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex.Message);
                }
            }

            // This is the same instance that was passed in, so calls can be chained.
            return outObject;
        }


    }
}
