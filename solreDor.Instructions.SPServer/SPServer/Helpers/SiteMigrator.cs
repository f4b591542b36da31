/*
 * Migrates downloaded documents to SharePoint sites, site by site, in batches of fifty. Run walks
 * the Sites map and ProcessSite cuts each site's list into chunks. ProcessChunk opens the site and
 * publishing web once per chunk and calls MigrateAsset for each document, recording any exception
 * on its destination and raising OnNotifyCompleted after each one. StopPending is checked before
 * each site and each document, so a stop takes effect between items.
 */
using Microsoft.SharePoint;
using Microsoft.SharePoint.Publishing;
using Microsoft.SharePoint.WebPartPages;
using System;
using System.Collections.Generic;
using System.Linq;
using solreDor.Instructions.BO;
using solreDor.Instructions.DownloadSpider.Helpers;
using solreDor.Instructions.DTO;
using solreDor.Instructions.Helpers;
using solreDor.Instructions.SP;

namespace solreDor.Instructions.SPServer.Helpers
{
    public partial class SiteMigrator : LoggedClass
    {
        /// <summary>
        /// Maps a site URL to the documents and destinations to migrate there; ProcessSite empties
        /// each list as it chunks it.
        /// </summary>
        public Dictionary<string, List<KeyValuePair<DownloadDocument, SPDestination>>> Sites;
        /// <summary>
        /// When true, Run stops before the next site and ProcessChunk returns before the next
        /// document; documents not yet reached get no completion notification.
        /// </summary>
        public bool StopPending = false;
        /// <summary>
        /// Passed to each ProcessChunk call as its offLine argument, which is forwarded to
        /// MigrateAsset.
        /// </summary>
        public bool LocalOnly = false;
        SP.ListHelper listHelper = new SP.ListHelper();
        PageHelper pageHelper = new PageHelper();
        MigrationMapHelper migrationMapHelper = new MigrationMapHelper();
        MigrationHelper migrationHelper = new MigrationHelper();
        InputHelper inputHelper = new InputHelper();
        FixLinksHelper fixLinksHelper = new FixLinksHelper();
        ResourceHelper resourceHelper = new ResourceHelper();


        /// <summary>
        /// Routes the NotifyEvent of all seven helpers to NotifyGeneric, so their messages surface
        /// through this class.
        /// </summary>
        public SiteMigrator()
        {
            Sites = new Dictionary<string, List<KeyValuePair<DownloadDocument, SPDestination>>>();
            pageHelper.NotifyEvent += NotifyGeneric;
            migrationHelper.NotifyEvent += NotifyGeneric;
            inputHelper.NotifyEvent += NotifyGeneric;
            fixLinksHelper.NotifyEvent += NotifyGeneric;
            migrationMapHelper.NotifyEvent += NotifyGeneric;
            resourceHelper.NotifyEvent += NotifyGeneric;
            listHelper.NotifyEvent += NotifyGeneric;
        }


        /// <summary>
        /// Visits sites in the dictionary's enumeration order, passing the same envelopes,
        /// directory, overwrite flag and HTML callback to each.
        /// </summary>
        public void Run(
                        List<DocEnvelope> envelopes,
                        string localDirectory,
                        bool overWritePageContents,
                        Func<DownloadDocument, string> getHtml
                       )
        {
            foreach(var kv in Sites)
            {
                if(StopPending == true)
                {
                    return;
                }
                ProcessSite(
                            kv.Key,
                            kv.Value,
                            envelopes,
                            localDirectory,
                            overWritePageContents,
                            getHtml
                    );
            }
        }


        private void ProcessSite(
                                    string url, 
                                    List<KeyValuePair<DownloadDocument, SPDestination>> docsBySite, 
                                    List<DocEnvelope> envelopes,
                                    string localDirectory,
                                    bool overWritePageContents,
                                    Func<DownloadDocument, string> getHtml
                                )
        {
            // Repeatedly takes the first 50 entries and removes them from the source list. For
            // example, 120 documents become chunks of 50, 50 and 20, and the caller's list ends
            // empty.
            List<List<KeyValuePair<DownloadDocument, SPDestination>>> chunks = new List<List<KeyValuePair<DownloadDocument,SPDestination>>>();
            while(docsBySite.Count() > 0)
            {
                List<KeyValuePair<DownloadDocument, SPDestination>> chunk = docsBySite.Take(50).ToList();
                chunk.ForEach(c => docsBySite.Remove(c));
                chunks.Add(chunk);
            }

            int i = 0;
            Log("ProcessSite {0}: {1} chunks", url, chunks.Count());
            foreach(List<KeyValuePair<DownloadDocument, SPDestination>> chunk in chunks)
            {
                Log("ProcessSite chunk #  {0}", i++);
                // An exception escaping a whole chunk, such as the site failing to open, is logged
                // and the next chunk still runs.
                try
                {

                    ProcessChunk(
                                 url,
                                 chunk,
                                 envelopes,
                                 localDirectory,
                                 overWritePageContents,
                                 getHtml,
                                 LocalOnly
                                 );
                }
	            catch (Exception ex)
	            {
                    LogError(ex);
	            }
            }
            Log("done with ProcessSite {0}", url);
        }

        /// <summary>
        /// Opens the site and web once for the chunk and disposes them on exit. A failing document
        /// gets a cleaned stack trace and the exception state on its destination, and the loop
        /// continues with the rest. Returns the same list it was given.
        /// </summary>
        private List<KeyValuePair<DownloadDocument, SPDestination>> ProcessChunk(string url, List<KeyValuePair<DownloadDocument, SPDestination>> destinations,
                                                                    List<DocEnvelope> envelopes, 
                                                                    string localDirectory,
                                                                    bool overWritePageContents,
                                                                    Func<DownloadDocument, string> getHtml,
                                                                    bool offLine
                                                                    )
        {
            using (SPSite site = new SPSite(url))
            {
                using (SPWeb web = site.OpenWeb())
                {
                    PublishingWeb pWeb = PublishingWeb.GetPublishingWeb(web);

                    foreach (var kv in destinations)
                    {
                        if(StopPending == true)
                        {
                            return destinations;
                        }
                        try
                        {
                            // The migration helper is shared across sites, so its pages list name
                            // is reset from the current publishing web before each document.
                            migrationHelper.PagesListName = pWeb.PagesListName;
                            MigrateAsset(kv.Key, kv.Value, envelopes, site, web, pWeb, localDirectory, overWritePageContents, getHtml, offLine);
                        }
                        catch (Exception ex)
                        {
                            kv.Value.Error = WebPageHelper.CleanStackTrace(ex);
                            kv.Value.MigrationState = DestinationStateEnum.exception;
                            LogError(ex);
                        }
                        // Raised for each document handled, whether it succeeded or failed.
                        NotifyCompleted(kv);
                    }
                    return destinations;
                }
            }
        }


        public delegate void NotifyCompletedHandler(SiteMigrator sender, KeyValuePair<DownloadDocument, SPDestination> kv);
        public event NotifyCompletedHandler OnNotifyCompleted;

        /// <summary>
        /// Does nothing when no handler is attached.
        /// </summary>
        private void NotifyCompleted(KeyValuePair<DownloadDocument, SPDestination> kv)
        {
            if (OnNotifyCompleted != null)
            {
                OnNotifyCompleted(this, kv);
            }
        }
    }
}
