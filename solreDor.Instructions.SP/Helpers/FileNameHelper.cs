using System.Collections;
using System.IO;

namespace solreDor.Instructions.Helpers
{
    public static class FileNameHelper
    {
        public static bool FileExists(string path)
        {
            return !string.IsNullOrEmpty(path) && File.Exists(path);
        }

        /// <summary>
        /// Whether a value is null, an empty text or an empty collection.
        /// </summary>
        public static bool StringEmpty(object value)
        {
            return value == null || (value is string && ((string)value).Length == 0) || (value is ICollection && ((ICollection)value).Count == 0);
        }
    }
}
