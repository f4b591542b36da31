// Stands in for SharePoint: where the stand-in's farm lives. The farm is read from the XML file
// named by the SPFarmFile setting (an environment variable, else an appSetting of the host
// program's .config) at first use, read again when that file changes on disk, and written back
// after each change the code commits. Without the setting the farm starts empty and stays in memory.
using System;
using System.Configuration;
using System.Globalization;
using System.IO;
using System.Text;
using System.Xml.Linq;
using Microsoft.SharePoint.Administration;

namespace Microsoft.SharePoint
{
    internal static class FarmFile
    {
        internal const string SettingName = "SPFarmFile";
        internal static readonly object Sync = new object();
        private static SPFarm farm;
        private static string loadedPath;
        private static DateTime stamp;
        private static long length;

        internal static string SettingPath()
        {
            string value = Environment.GetEnvironmentVariable(SettingName);
            if (string.IsNullOrEmpty(value))
            {
                try { value = ConfigurationManager.AppSettings[SettingName]; }
                catch (ConfigurationErrorsException) { value = null; }
            }
            return string.IsNullOrEmpty(value) ? null : Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, value));
        }

        /// <summary>The farm, loaded at first use and again when its file was changed by someone else.</summary>
        internal static SPFarm Farm
        {
            get
            {
                lock (Sync)
                {
                    string path = SettingPath();
                    if (farm == null || path != loadedPath || (path != null && Changed(path)))
                    {
                        farm = Load(path);
                        loadedPath = path;
                        Stamp(path);
                    }
                    return farm;
                }
            }
        }

        private static bool Changed(string path)
        {
            var info = new FileInfo(path);
            return info.Exists ? info.LastWriteTimeUtc != stamp || info.Length != length : length != -1;
        }

        private static void Stamp(string path)
        {
            var info = path == null ? null : new FileInfo(path);
            if (info != null && info.Exists) { stamp = info.LastWriteTimeUtc; length = info.Length; }
            else { stamp = DateTime.MinValue; length = -1; }
        }

        private static SPFarm Load(string path)
        {
            var f = new SPFarm();
            if (path != null && File.Exists(path))
            {
                f.Read(XDocument.Load(path).Root);
            }
            return f;
        }

        /// <summary>Writes the farm back to its file after a committed change.</summary>
        internal static void Commit()
        {
            lock (Sync)
            {
                if (farm == null || loadedPath == null)
                {
                    return;
                }
                XDocument doc = null;
                for (int attempt = 0; doc == null; attempt++)
                {
                    // Another thread may be changing an item's values while the farm is written.
                    try { doc = new XDocument(farm.Write()); }
                    catch (InvalidOperationException) when (attempt < 5) { System.Threading.Thread.Sleep(20); }
                }
                string temp = loadedPath + ".tmp";
                Directory.CreateDirectory(Path.GetDirectoryName(loadedPath));
                doc.Save(temp);
                if (File.Exists(loadedPath))
                {
                    File.Delete(loadedPath);
                }
                File.Move(temp, loadedPath);
                Stamp(loadedPath);
            }
        }

        // Small helpers to read and write the farm file's attributes.
        internal static string Attr(XElement e, string name, string def = null)
        {
            var a = e.Attribute(name);
            return a == null ? def : a.Value;
        }

        internal static bool Bool(XElement e, string name, bool def = false)
        {
            var v = Attr(e, name);
            return v == null ? def : v == "1" || v.Equals("true", StringComparison.OrdinalIgnoreCase);
        }

        internal static int Int(XElement e, string name, int def = 0)
        {
            var v = Attr(e, name);
            return v == null ? def : int.Parse(v, CultureInfo.InvariantCulture);
        }

        internal static Guid Id(XElement e, string name = "Id")
        {
            var v = Attr(e, name);
            return string.IsNullOrEmpty(v) ? Guid.NewGuid() : new Guid(v);
        }

        internal static void Set(XElement e, string name, object value)
        {
            if (value == null || (value is string s && s.Length == 0) || (value is bool b && !b))
            {
                return;
            }
            e.SetAttributeValue(name, value is bool ? "true" : Convert.ToString(value, CultureInfo.InvariantCulture));
        }

        /// <summary>Text as UTF-8 when it is plain text, else base64 with Base64="true".</summary>
        internal static XElement Content(byte[] bytes)
        {
            var e = new XElement("Content");
            string text = null;
            try
            {
                text = new UTF8Encoding(false, true).GetString(bytes);
                foreach (char c in text)
                {
                    if (char.IsControl(c) && c != '\r' && c != '\n' && c != '\t') { text = null; break; }
                }
            }
            catch (ArgumentException) { }
            if (text != null && !text.Contains("\r")) { e.Value = text; }
            else { e.SetAttributeValue("Base64", "true"); e.Value = Convert.ToBase64String(bytes); }
            return e;
        }

        internal static byte[] Content(XElement e)
        {
            if (e == null) return new byte[0];
            return Bool(e, "Base64") ? Convert.FromBase64String(e.Value) : Encoding.UTF8.GetBytes(e.Value);
        }
    }
}
