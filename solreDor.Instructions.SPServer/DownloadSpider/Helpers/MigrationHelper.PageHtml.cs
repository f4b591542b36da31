using System;
using solreDor.Instructions.BO;

namespace solreDor.Instructions.DownloadSpider.Helpers
{
    /// <summary>
    /// The other half of MigrationHelper: what the site migrator sets before each document, and
    /// the page content made from a downloaded page.
    /// </summary>
    public partial class MigrationHelper
    {
        /// <summary>
        /// The name of the pages library of the web being migrated to.
        /// </summary>
        public string PagesListName;

        /// <summary>
        /// Gives a downloaded page's processed HTML (its body, links made absolute).
        /// </summary>
        public Func<DownloadDocument, string> GetHtml;

        /// <summary>
        /// The page's processed HTML, its links to .htm pages without their anchors.
        /// </summary>
        public string SetAbsoluteLinks(DownloadDocument page)
        {
            return SetAbsoluteLinks(GetHtml(page));
        }
    }
}
