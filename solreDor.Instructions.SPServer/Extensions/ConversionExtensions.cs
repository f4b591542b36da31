using System;
using System.Globalization;
using System.Linq;

namespace solreDor.Instructions
{
    /// <summary>
    /// Values as text and text as values (the list, move and profile instructions of SPServer).
    /// </summary>
    public static class ConversionExtensions
    {
        /// <summary>
        /// The value's text; null gives "".
        /// </summary>
        public static string ToSPString(this object value)
        {
            return value == null ? string.Empty : Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// The non-empty parts between the separators, trimmed, each converted to T.
        /// </summary>
        public static T[] ToStringArray<T>(this string text, char[] separator)
        {
            return (text ?? string.Empty).Split(separator, StringSplitOptions.RemoveEmptyEntries).Select(s => s.Trim()).Where(s => s.Length > 0)
                .Select(s => (T)Convert.ChangeType(s, typeof(T), CultureInfo.InvariantCulture)).ToArray();
        }

        /// <summary>
        /// The first length characters (all of a shorter text).
        /// </summary>
        public static string Left(this string text, int length)
        {
            return text.Length <= length ? text : text.Substring(0, length);
        }

        /// <summary>
        /// The text as a number; 0 when it is none.
        /// </summary>
        public static int TryToIntAuto(this string text)
        {
            int value;
            return int.TryParse((text ?? string.Empty).Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out value) ? value : 0;
        }

        /// <summary>
        /// Whether the text is true or false (in any case).
        /// </summary>
        public static bool IsBool(this string text)
        {
            bool value;
            return bool.TryParse((text ?? string.Empty).Trim(), out value);
        }

        public static bool ParseBool(this string text)
        {
            return bool.Parse(text.Trim());
        }
    }
}
