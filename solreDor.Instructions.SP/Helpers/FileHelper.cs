using System.IO;

namespace solreDor.Instructions.Helpers
{
    public static class FileHelper
    {
        /// <summary>
        /// Writes the text to the file, replacing it, and makes its folder when missing.
        /// </summary>
        public static void CreateTextFile(string path, string content)
        {
            var folder = Path.GetDirectoryName(Path.GetFullPath(path));
            Directory.CreateDirectory(folder);
            File.WriteAllText(path, content);
        }
    }
}
