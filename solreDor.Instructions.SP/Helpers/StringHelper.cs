using System;

namespace solreDor.Instructions.Helpers
{
    /// <summary>
    /// Text tests that take a null text as not matching (StartsWith) or empty (IsNullOrEmpty).
    /// </summary>
    public static class StringHelper
    {
        public static bool StartsWith(string text, string value, StringComparison comparison)
        {
            return text != null && text.StartsWith(value, comparison);
        }

        public static bool IsNullOrEmpty(string text)
        {
            return string.IsNullOrEmpty(text);
        }
    }
}
