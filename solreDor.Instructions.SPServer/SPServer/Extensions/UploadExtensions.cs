namespace solreDor.Instructions.SPServer.Extensions
{
    using System;
    using System.IO;
    using System.Text.RegularExpressions;
    using Microsoft.SharePoint;

    /// <summary>
    /// The text and address extensions of the migration's upload (SPUploadInstruction, MigrationHelper).
    /// </summary>
    public static class UploadExtensions
    {
        /// <summary>
        /// The HTML with each run of white space made one space.
        /// </summary>
        public static string CompressWhiteSpace(this string html)
        {
            return Regex.Replace(html, @"\s+", " ").Trim();
        }

        /// <summary>
        /// A file name as a SharePoint page name: without its extension, the characters SharePoint
        /// does not allow in a name made "-".
        /// </summary>
        public static string makeSPFriendly(this string fileName)
        {
            return Regex.Replace(Path.GetFileNameWithoutExtension(fileName), @"[~""#%&*:<>?/\\{|}]", "-");
        }

        /// <summary>
        /// The address of the web that holds the address (the deepest web of its site collection).
        /// </summary>
        public static string GetWebApplicableUrl(this Uri url)
        {
            using (var site = new SPSite(url.AbsoluteUri))
            using (var web = site.OpenWeb())
            {
                return web.Url;
            }
        }
    }
}
