using System;

namespace solreDor.Instructions.Helpers
{
    public static class CompareHelper
    {
        /// <summary>
        /// Whether the value's text (a Prop's value) equals the text, ignoring case.
        /// </summary>
        public static bool CompareIgnoreCase(object value, string text)
        {
            return string.Equals(Convert.ToString(value), text, StringComparison.OrdinalIgnoreCase);
        }
    }
}
