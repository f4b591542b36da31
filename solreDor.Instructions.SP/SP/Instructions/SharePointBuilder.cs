using System.Reflection;

namespace solreDor.Instructions.SP.Instructions
{
    /// <summary>
    /// Fills SharePoint settings objects from the instructions that stand for them.
    /// </summary>
    public static class SharePointBuilder
    {
        /// <summary>
        /// Copies each set property of the instruction into the settings' property of the same
        /// name (an EnumProp gives its value); gives back the settings.
        /// </summary>
        public static object FillSettings(object settings, AbstractInstruction instruction)
        {
            foreach (var source in instruction.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly))
            {
                var target = settings.GetType().GetProperty(source.Name);
                object value = source.GetValue(instruction, null);
                if (target == null || !target.CanWrite || value == null) continue;
                if (value.GetType().IsGenericType && value.GetType().GetGenericTypeDefinition() == typeof(EnumProp<>))
                    value = value.GetType().GetProperty("Value").GetValue(value, null);
                if (target.PropertyType.IsInstanceOfType(value)) target.SetValue(settings, value, null);
            }
            return settings;
        }
    }
}
