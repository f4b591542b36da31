// Stands in for SharePoint (Microsoft.SharePoint.Utilities): URL joining, the SharePoint root
// folder ("SharePointRoot" beside the farm file, else beside the program) and the resolution of
// "$Resources:file,key;" strings from the .resx files in its Resources folder.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace Microsoft.SharePoint.Utilities
{
    public static class SPUtility
    {
        private static string Root()
        {
            string farmFile = FarmFile.SettingPath();
            return Path.Combine(farmFile == null ? AppDomain.CurrentDomain.BaseDirectory : Path.GetDirectoryName(farmFile), "SharePointRoot");
        }

        /// <summary>The full path of a file below the SharePoint root folder.</summary>
        public static string GetGenericSetupPath(string relativePath)
        {
            return Path.Combine(Root(), (relativePath ?? string.Empty).Replace('\\', Path.DirectorySeparatorChar).TrimStart(Path.DirectorySeparatorChar));
        }

        /// <summary>Replaces "$Resources:file,key;" (or "$Resources:key;" from the default file) by the resource; leaves it when there is none.</summary>
        public static string GetLocalizedString(string source, string defaultResourceFile, uint language)
        {
            if (string.IsNullOrEmpty(source)) return source;
            return Regex.Replace(source, @"\$Resources:([^;]+);?", m =>
            {
                var parts = m.Groups[1].Value.Split(',');
                string file = parts.Length > 1 ? parts[0].Trim() : defaultResourceFile;
                string key = parts.Last().Trim();
                string culture = language == 0 ? null : new CultureInfo((int)language).Name;
                foreach (var name in new[] { culture == null ? null : file + "." + culture + ".resx", file + ".resx" })
                {
                    if (name == null || file == null) continue;
                    string path = Path.Combine(Root(), "Resources", name);
                    if (!File.Exists(path)) continue;
                    var data = XDocument.Load(path).Root.Elements("data").FirstOrDefault(d => (string)d.Attribute("name") == key);
                    if (data != null) return (string)data.Element("value");
                }
                return m.Value;
            });
        }
    }

    public static class SPUrlUtility
    {
        public static string CombineUrl(string baseUrlPath, string additionalNodes)
        {
            if (string.IsNullOrEmpty(additionalNodes)) return baseUrlPath;
            return (baseUrlPath ?? string.Empty).TrimEnd('/') + "/" + additionalNodes.TrimStart('/');
        }
    }
}
