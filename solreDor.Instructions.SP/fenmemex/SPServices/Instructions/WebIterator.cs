/*
 * Raises the WebAction event once per web of a site collection, passing the web as sender and this
 * instruction as logger. Run takes the web names from the site's AllWebs collection unless
 * TargetWebs lists any. When NumberOfThreads is 1 it loops over them on the calling thread;
 * otherwise it deals them round-robin to background workers, each opening its own SPSite per URL
 * and signalling an AutoResetEvent when done. The workers list is shared with the PropertyChanged
 * handler, which asks running workers to cancel when ExtensionData changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.SharePoint;
using solreDor.Instructions.DTO;
using System.ComponentModel;
using System.Threading;
using solreDor.Instructions;
namespace fenmemex.SPServices.Instructions
{
    public class WebIterator : AbstractInstruction
    {
        public string SharePointUrl = string.Empty;
        /// <summary>
        /// When non-empty, this replaces the site's own web list as the set of webs visited.
        /// </summary>
        public List<string> TargetWebs = new List<string>();
        /// <summary>
        /// Exactly 1 runs on the calling thread; any other value goes to RunMultiThreaded, where it
        /// sets the number of buckets and workers.
        /// </summary>
        public int NumberOfThreads = 1;

        public WebIterator()
            : base()
        {
            PropertyChanged += WebIterator_PropertyChanged;
        }
        public override List<AbstractInstruction> GetSamples()
        {
            OnTheFlyInstruction sample = new OnTheFlyInstruction();
            sample.InstanceId = @"292a8c6a-23ee-4194-8dac-706418a0e0a3";
            sample.Tags = @"test".Split(',');
            sample.LoggingMethod = @"test";
            return new AbstractInstruction[]{
                sample
            }.ToList();
        }
        public event WebActionHandler WebAction;

        /// <summary>
        /// What a web action logs through: the instruction itself, so it shows in its log.
        /// </summary>
        private LoggedClass logger
        {
            get { return this; }
        }

        /// <summary>
        /// With no subscriber nothing happens; otherwise every handler gets the web as sender.
        /// </summary>
        public virtual void RunWebAction(SPWeb web, LoggedClass logger)
        {
            if (WebAction != null)
                WebAction(web, new WebActionEventArgs() { Instruction = this, Logger = logger });
        }
        /// <summary>
        /// If NumberOfThreads > 1, then multithreaded routine, otherwise singlethreaded
        /// </summary>
        public override void Run()
        {
            if (NumberOfThreads == 1)
            {
                using (var site = new SPSite(SharePointUrl))
                using (var web = site.OpenWeb())
                {
                    string[] urlcollection = site.AllWebs.Names;
                    if (TargetWebs.Count > 0)
                    {
                        urlcollection = TargetWebs.ToArray();
                    }
                    // normal one threaded version
                    using (var Site = new SPSite(SharePointUrl))
                        urlcollection.ToList().ForEach(url =>
                            RunWebAction(Site.OpenWeb(url), this.logger));
                }
            }
            else
            {
                RunMultiThreaded();
            }
        }

        private void WebIterator_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName.Equals("ExtensionData") && workers != null)
                workers.ForEach(q => q.CancelAsync());
        }

        /// <summary>
        /// Held in a field so the PropertyChanged handler can reach running workers; emptied once
        /// all of them have finished.
        /// </summary>
        private List<BackgroundWorker> workers;

        private void RunMultiThreaded()
        {
            workers = new List<BackgroundWorker>();

            List<string>[] sectors = new List<string>[NumberOfThreads];

            using (var site = new SPSite(SharePointUrl))
            using (var web = site.OpenWeb())
            {
                string[] urlcollection = site.AllWebs.Names;
                if (TargetWebs.Count > 0)
                {
                    urlcollection = TargetWebs.ToArray();
                }
                // URLs go to buckets by position modulo the thread count: with five URLs and two
                // threads, bucket 0 gets positions 0, 2 and 4 and bucket 1 gets 1 and 3. A bucket
                // stays null when there are fewer URLs than threads.
                int LastRun = 0;
                urlcollection
                    .ToList()
                    .ForEach(url =>
                    {
                        int prevRun = LastRun++;
                        int threadNumber = prevRun % NumberOfThreads;
                        List<string> bucket = sectors[threadNumber];
                        if (bucket == null)
                            sectors[threadNumber] = bucket = new List<string>();
                        bucket.Add(url);
                    });
                for (int count = 0; count < NumberOfThreads; count++)
                {
                    // Workers are built inside the using block but run after it ends; they open
                    // their own SPSite from SharePointUrl, not the disposed one.
                    var Worker = new BackgroundWorker()
                    {
                        WorkerReportsProgress = true,
                        WorkerSupportsCancellation = true
                    };
                    Worker.DoWork += (sender, e) =>
                    {
                        var workerArgs = e.Argument as object[];
                        AutoResetEvent semaphore = workerArgs[0] as AutoResetEvent;
                        List<string> webUrls = workerArgs[1] as List<string>;
                        try
                        {
                            // A null bucket does no work but still reaches the finally block. An
                            // exception ends only the remaining URLs of that worker's bucket.
                            if (webUrls != null)
                                webUrls.ForEach(WebUrl =>
                                {
                                    using (var Site = new SPSite(SharePointUrl))
                                        RunWebAction(Site.OpenWeb(WebUrl), this.logger);
                                });
                        }
                        catch (Exception ex)
                        {
                            // Nothing reads the worker's own result, so a failure is logged here.
                            LogException(ex);
                        }
                        finally
                        {
                            // Setting the event in finally lets WaitAll return even when a web
                            // action throws.
                            semaphore.Set();
                        }
                    };
                    workers.Add(Worker);
                }
            }
            List<AutoResetEvent> doneEvents = new List<AutoResetEvent>();
            for (int thread = 0; thread < workers.Count; thread++)
            {
                AutoResetEvent sem = new AutoResetEvent(false);
                doneEvents.Add(sem);
                // The argument array order, event first and bucket second, is what DoWork unpacks
                // by index.
                workers[thread].RunWorkerAsync(new object[]
                    {
                        sem, 
                        sectors[thread],
                        thread.ToString()
                    });
            }
            // Blocks until every worker has signalled; WaitHandle.WaitAll accepts at most 64
            // handles, and there is one per worker here.
            WaitHandle.WaitAll(doneEvents.ToArray());
            workers.ForEach(q => q.Dispose());
            workers.Clear();
        }
    }
}
