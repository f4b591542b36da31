using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Publishing;
using solreDor.Instructions.BO;

namespace solreDor.Instructions.SPServer.Helpers
{
    /// <summary>
    /// The other half of SiteMigrator: the envelopes grouped by the web they go to, and the upload of
    /// each document.
    /// </summary>
    public partial class SiteMigrator
    {
        /// <summary>
        /// The web the envelopes go to (the web of their job); the site mappings are made below it.
        /// </summary>
        public string SharePointUrl;

        /// <summary>
        /// Groups the envelopes by the web they go to (checking each source on the way) and migrates
        /// them.
        /// </summary>
        public void MigratePort(List<DocEnvelope> envelopes, string localDirectory, bool overWritePageContents, Func<DownloadDocument, string> getHtml)
        {
            inputHelper.SharePointUrl = SharePointUrl;
            Sites = new Dictionary<string, List<KeyValuePair<DownloadDocument, SPDestination>>>(inputHelper.CalculateSiteMappings(envelopes, LocalOnly, localDirectory));
            Run(envelopes, localDirectory, overWritePageContents, getHtml);
        }

        /// <summary>
        /// Uploads one document: a page (HTML) as a publishing page of the web's pages library, any
        /// other file into the destination's library (ParentLibrary, else "Documents"). The
        /// destination gets the new address and the state Migrated.
        /// </summary>
        private void MigrateAsset(DownloadDocument doc, SPDestination dest, List<DocEnvelope> envelopes, SPSite site, SPWeb web, PublishingWeb pWeb,
                                  string localDirectory, bool overWritePageContents, Func<DownloadDocument, string> getHtml, bool offLine)
        {
            SPFile file;
            var extension = Path.GetExtension(resourceHelper.GetFileName(doc.SourceUrl)).ToLower();
            if ((doc.ContentType ?? string.Empty).Contains("html") || extension == ".htm" || extension == ".html")
            {
                migrationHelper.GetHtml = getHtml;
                file = migrationHelper.UploadPage(doc, dest, site, web, pWeb);
            }
            else
            {
                var library = migrationHelper.GetOrCreateList(dest.ParentLibrary ?? "Documents", SPListTemplateType.DocumentLibrary, web);
                var item = migrationHelper.UploadDoc(doc, dest, library.RootFolder);
                if (item == null)
                {
                    throw new InvalidOperationException(doc.Error);
                }
                file = item.File;
            }
            dest.DestinationUrl = file.ServerRelativeUrl;
            dest.MigrationState = DestinationStateEnum.Migrated;
            dest.Error = null;
            Log("Migrated {0} to {1}", doc.SourceUrl, dest.DestinationUrl);
        }
    }
}
