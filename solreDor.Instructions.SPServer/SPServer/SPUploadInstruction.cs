namespace solreDor.Instructions.SPServer
{
    using System;
    using System.Collections.Generic;
    using solreDor.Instructions.BO;
    using solreDor.Instructions.DTO;
    using solreDor.Instructions.SPServer.Helpers;
    using solreDor.Instructions.DownloadSpider.Helpers;
    using System.Diagnostics;
    using System.Linq;
    using System.ComponentModel;
    using System.Threading;
    using System.Xml.Linq;
    using Microsoft.SharePoint;
    using solreDor.Instructions.DownloadSpider.BO;
    using solreDor.Instructions.DTO.Extensions;
    using solreDor.Instructions.Helpers;
    using solreDor.Instructions.SPServer.Extensions;

    public class SPUploadInstruction : AbstractInstruction
    {
        // Threads
        List<BackgroundWorker> Threads = new List<BackgroundWorker>();
        List<SiteMigrator> Migrators = new List<SiteMigrator>();

        // PARAMS
        public int NumberOfThreads = 1;
        private List<DocEnvelope> SiteDocuments;
        public bool OverWritePageContents = false;
        public List<SelectionTerm> SelectionTerms = new List<SelectionTerm>();
        public string DownloadDocumentPathIn = string.Empty;
        public string DownloadDocumentPathOut = string.Empty;
        public string SharePointUrl = "http://SP";
        public string LocalDirectory = "";
        public bool LocalMigrationOnly = false;
        private MigrationMapHelper MMHelper = new MigrationMapHelper();
        private InputHelper InputHelper = new InputHelper();
        private FixLinksHelper FLHelper = new FixLinksHelper();

        /// <summary>
        /// Static, so the lock and the saving flag are shared by every instance in the process, not
        /// just by this instruction's workers.
        /// </summary>
        static Object thread_Locker = new Object();

        static bool saving = false;

        DateTime lastTime;

        /// <summary>
        /// Reads the original content, cleans it, and returns the processed HTML
        /// </summary>
        public virtual string GetHtml(DownloadDocument page)
        {
            var mh = new MigrationHelper();
            var result = string.Empty;
            try
            {
                if (page.SourceState == SourceStateEnum.Online)
                {
                    result = page.Content;
                    this.Log("HTML FROM WEB {0}", page.Content);
                }
                else
                {
                    // RAW = FROM FILE...
                    result = System.IO.File.ReadAllText(page.LocalFilePath);
                }

                // Null and whitespace-only input both become empty, so the steps below never see
                // null.
                if (result == null)
                    result = string.Empty;

                if (result.IsNoText())
                    result = string.Empty;

                var bodyContent = default(XElement);

                try
                {
                    // There should be a single BODY
                    bodyContent = result.FenmeMex_GetXElem()
                            .Descendants("body")
                            .FirstOrDefault();
                }
                catch (Exception ex) { }

                // IF WE FOUND A BODY, SEND IT BACK
                if (bodyContent != null)
                {
                    result = bodyContent.GetContent();
                }
                else
                {
                    // Otherwise Cleanup if it is a fragment...
                    var safeHtmlFragmentContent = mh.ExtractSegment(result, "body");
                    // If no body segment is found either, the whole content is kept as it stands.
                    if (!safeHtmlFragmentContent.IsNoText())
                    {
                        result = safeHtmlFragmentContent;
                    }
                }

                // Clean 
                if (!result.StartsWith("<"))
                {
                    result = string.Format(@"<div>{0}</div>", result);
                }

                var lf = new LinkFixer();
                // Links are fixed against the page's source URL before the white space is
                // compressed.
                result = lf.AbsoluteUrls(page.SourceUrl, result);
                result = result.CompressWhiteSpace();
            }
            catch (Exception ex)
            {
                this.LogException(ex);
                // On failure the caller gets the exception text instead of the HTML.
                result = ex.ToString();
            }

            return result;
        }


        /// <summary>
        /// Selects the documents matching the selection terms
        /// </summary>
        public virtual List<DocEnvelope> FilterItems(List<DocEnvelope> documents)
        {
            var selection = InputHelper.GetSelection(documents, SelectionTerms);

            this.Log("FILTERED DOCUMENTS @ {0}", selection.Count);

            return selection;
        }


        /// <summary>
        /// Sample configuration for this instruction
        /// </summary>
        public override List<AbstractInstruction> GetSamples()
        {
            return new List<AbstractInstruction>
            {
                new SPUploadInstruction
                {
                    LocalDirectory = "",
                    LocalMigrationOnly = false,
                    DownloadDocumentPathIn = "",
                    DownloadDocumentPathOut = "",
                    SharePointUrl = @"http://SP",
                    OverWritePageContents = false,
                    Tags = new [] { "SharePoint" },
                    InstanceId = "SP",
                    SelectionTerms =
                    {
                        new SelectionTerm
                        {
                            // Matches documents whose Filename or File Name property equals
                            // "home".
                            Predicate = SelectionPredicate.isEqual,
                            Property = new Prop("Filename,File_x0020_Name".Split(',')),
                            Text = "home"
                        }
                    }
                }
            }.ToList();
        }


        /// <summary>
        /// Reads the documents and processes them
        /// </summary>
        public override void Run()
        {
            // FLAT LIST
            SiteDocuments = GetXmlDocuments(DownloadDocumentPathIn);

            // One worker a web, NumberOfThreads of them at a time; each migrates the envelopes
            // that go to its web.
            var jobs = GetJobsByWebUrls(SiteDocuments).ToList();
            var count = Math.Max(NumberOfThreads, 1);
            for (int i = 0; i < jobs.Count && !StopPending; i += count)
            {
                var events = new List<AutoResetEvent>();
                foreach (var job in jobs.Skip(i).Take(count))
                {
                    var sm = new SiteMigrator { SharePointUrl = job.Key, LocalOnly = LocalMigrationOnly };
                    sm.SetParent(NotifyGeneric);
                    sm.OnNotifyCompleted += SaveProgress;
                    Migrators.Add(sm);
                    var worker = new BackgroundWorker { WorkerSupportsCancellation = true };
                    Threads.Add(worker);
                    events.Add(new AutoResetEvent(false));
                    CreateConsumerThread(worker, new object[] { events.Last(), sm,
                        SiteDocuments.Where(e => e.Destinations != null && job.Value.Any(kv => e.Destinations.Contains(kv.Value))).ToList() });
                }
                events.ForEach(e => e.WaitOne());
            }

            // Then the links of the pages of each web to the migrated documents.
            FLHelper.SetParent(NotifyGeneric);
            foreach (var job in jobs)
            {
                using (var site = new SPSite(job.Key))
                using (var web = site.OpenWeb())
                {
                    if (web.IsPublishingWeb())
                        FLHelper.FixLinks(web, SiteDocuments);
                }
            }

            ProcessInput(SiteDocuments);
        }

        private void ProcessInput(List<DocEnvelope> SiteDocuments)
        {
            // With no output path the file read in is overwritten with the current state.
            var DownloadDocumentPathOut = this.DownloadDocumentPathOut.IsNoText()
                                            ? this.DownloadDocumentPathIn
                                            : this.DownloadDocumentPathOut;
            var safeString = Serializer.ToXmlString(SiteDocuments);
            FileHelper.CreateTextFile(DownloadDocumentPathOut, safeString);
        }


        /// <summary>
        /// Reads all documents to be migrated
        /// </summary>
        private List<DocEnvelope> GetXmlDocuments(string DownloadDocumentPathIn)
        {
            var items = new List<DocEnvelope>();

            // An empty path or a path that is not a file gives an empty list, so the run writes an
            // empty list to the output.
            if (!DownloadDocumentPathIn.IsNoText())
            {
                if (System.IO.File.Exists(DownloadDocumentPathIn))
                {
                    items = MMHelper.LoadDocument(DownloadDocumentPathIn);
                }
                else
                {
                    this.Log("AFG NOT A VALID URL OR PATH {0}", DownloadDocumentPathIn);
                }
            }

            this.Log("READ ALL DOCUMENTS @ {0}", items.Count);

            return items;
        }


        /// <summary>
        /// Get All distinct Web applications to create jobs
        /// </summary>
        private Dictionary<string, List<KeyValuePair<DownloadDocument, SPDestination>>> GetJobsByWebUrls(List<DocEnvelope> docs)
        {
            var totalEnvelopes = docs.Count;
            var filteredEnvelopes = this.FilterItems(docs);

            this.Log("TOTAL ENVELOPES @ {0} = {1}", totalEnvelopes, filteredEnvelopes.Count);

            // PERHAPS DIVIDE MIGRATION JOBS INTO DIFFERENT WEB APPS...
            var results = new Dictionary<string, List<KeyValuePair<DownloadDocument, SPDestination>>>();
            filteredEnvelopes.ForEach(item =>
            {
                // Envelopes without destinations are skipped and produce no job.
                if (item.Destinations != null)
                {
                    item.Destinations
                        .ToList()
                        .ForEach(current =>
                        {
                            // Without a target URL, the web the strategy proposed (EffectiveSPSite)
                            // below SharePointUrl. Building the Uri throws on a malformed URL, which
                            // stops the whole grouping.
                            var url = current.TargetUrl ?? new Uri(new Uri(SharePointUrl), current.EffectiveSPSite).ToString();
                            // Targets are grouped by web URL; a document with several destinations
                            // lands in several groups, once for each destination.
                            var web = new Uri(url).GetWebApplicableUrl();
                            if (!results.ContainsKey(web))
                            {
                                results.Add(web, new List<KeyValuePair<DownloadDocument, SPDestination>>());
                            }
                            results[web].Add(new KeyValuePair<DownloadDocument, SPDestination>(item.Source, current));
                        });
                }
            });

            return results;
        }

        /// <summary>
        /// Asynchronous work completed
        /// </summary>
        void w_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            this.Log("Completed");
        }

        /// <summary>
        /// On consumer thread, process a page
        /// </summary>
        void bw_DoWork(object sender, DoWorkEventArgs e)
        {
            // The argument must be an object array in the order: reset event, site migrator,
            // document list.
            var argsArray = e.Argument as object[];
            var are = argsArray[0] as AutoResetEvent;
            var siteMigrator = argsArray[1] as SiteMigrator;
            var elements = argsArray[2] as List<DocEnvelope>;

            try
            {
                siteMigrator.MigratePort(elements, 
                            LocalDirectory, 
                            OverWritePageContents, 
                            GetHtml);
            }
            catch (Exception ex)
            {
                this.LogError(ex.ToString());
            }
            finally
            {
                // Signalled in finally so whoever waits on the event is released even when the
                // migration throws.
                are.Set();
            }
        }

        /// <summary>
        /// Process migration steps and save progress from time to time
        /// </summary>
        void SaveProgress(SiteMigrator sm, KeyValuePair<DownloadDocument, SPDestination> work)
        {
            // Reload newer version based on source document envelope
            var envelope = SiteDocuments.FirstOrDefault(doc => doc.Destinations != null && doc.Destinations.FirstOrDefault(d => d == work.Value) != null);
            // Both lookups compare by reference, so the destination is found only while the shared
            // SiteDocuments list still holds the same SPDestination object.
            var dest = envelope?.Destinations.FirstOrDefault(destination => destination == work.Value);

            DateTime now = DateTime.Now;
            // A save is attempted only at second zero of a minute, when no other save is running
            // and more than 10 seconds have passed, so it runs at most about once a minute.
            if (now.Second == 0 && !saving)
            {
                TimeSpan d = DateTime.Now - lastTime;
                if (d.TotalSeconds > 10)
                {
                    try
                    {
                        // The saving flag is checked again inside the lock because another worker
                        // may have started and finished a save between the first check and taking
                        // the lock.
                        lock (thread_Locker)
                        {
                            if (!saving)
                            {
                                saving = true;

                                try
                                {
                                    // Writes the whole in-memory document list, so progress from
                                    // all workers is saved together.
                                    ProcessInput(SiteDocuments);
                                }
                                finally
                                {
                                    // This runs even when the save throws, so a failing save is
                                    // not retried until the next window.
                                    lastTime = DateTime.Now;
                                    saving = false;
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        this.LogException(ex);
                    }
                }
            }
        }

        /// <summary>
        /// Stops the migrators and threads when the number of threads changes
        /// </summary>
        void cw_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "NumberOfThreads")
            {
                if (Migrators != null)
                {
                    // Migrators take the instruction's current StopPending value, while the link
                    // helper is always set to stop.
                    Migrators.ForEach(sm => sm.StopPending = StopPending);
                }
                if (Threads != null)
                {
                    // Cancellation is only requested; each worker has to check for it.
                    Threads.ForEach(t => t.CancelAsync());
                }
                FLHelper.StopPending = true;
            }
        }

        #region ThreadPool stuff
        private void CreateConsumerThread(BackgroundWorker worker, object argument)
        {
            // Set up the event handlers.
            worker.DoWork += bw_DoWork;
            worker.RunWorkerCompleted += w_RunWorkerCompleted;
            worker.RunWorkerAsync(argument);
        }
        #endregion ThreadPool stuff
    }
}
