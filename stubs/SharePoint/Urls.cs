// Stands in for SharePoint: URL and id helpers of the stand-in's in-memory farm.
using System;
using System.Security.Cryptography;
using System.Text;

namespace Microsoft.SharePoint
{
    internal static class Urls
    {
        /// <summary>A server-relative path with one leading slash and no trailing slash ("/" for the root).</summary>
        internal static string Normalize(string path)
        {
            path = (path ?? string.Empty).Replace('\\', '/');
            while (path.Contains("//")) path = path.Replace("//", "/");
            path = "/" + path.Trim('/');
            return path;
        }

        internal static bool IsUnder(string path, string prefix)
        {
            if (prefix == "/") return true;
            return path.Equals(prefix, StringComparison.OrdinalIgnoreCase)
                || path.StartsWith(prefix + "/", StringComparison.OrdinalIgnoreCase);
        }

        internal static string Join(string serverRelative, string relative)
        {
            if (string.IsNullOrEmpty(relative)) return Normalize(serverRelative);
            return Normalize(serverRelative.TrimEnd('/') + "/" + relative);
        }

        /// <summary>The part of path below prefix, without a leading slash ("" when equal).</summary>
        internal static string Below(string path, string prefix)
        {
            return prefix == "/" ? path.TrimStart('/') : path.Substring(prefix.Length).TrimStart('/');
        }

        internal static bool Same(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

        /// <summary>A stable id made from another id and a name (for what the stand-in creates by itself).</summary>
        internal static Guid Derive(Guid id, string name)
        {
            using (var md5 = MD5.Create())
            {
                return new Guid(md5.ComputeHash(Encoding.UTF8.GetBytes(id.ToString() + "/" + name)));
            }
        }

        /// <summary>A name as SharePoint encodes it for internal names and URLs (spaces and other characters as _xHHHH_).</summary>
        internal static string Encode(string name)
        {
            var sb = new StringBuilder();
            foreach (char c in name ?? string.Empty)
            {
                if (char.IsLetterOrDigit(c) || c == '_') sb.Append(c);
                else sb.AppendFormat("_x{0:x4}_", (int)c);
            }
            return sb.ToString();
        }
    }
}
