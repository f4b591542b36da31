/*
 * Runs a web action over many SharePoint webs in parallel with BackgroundWorkers. Run takes
 * TargetWebs, or every web of the site collection at SharePointUrl when that list is empty, and
 * deals the names round-robin into NumberOfThreads lists. It starts one worker per list, each with
 * its own AutoResetEvent, and blocks until every worker signals. Each opened web goes through
 * RunWebAction, which raises WebAction with this instruction as both instruction and logger.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using Microsoft.SharePoint;
using solreDor.Instructions;

namespace fenmemex.SPServices.Instructions
{
	public class WebMultiThreadInstruction2 : AbstractInstruction
	{
		public string		        SharePointUrl = string.Empty;
		public List<string>	        TargetWebs = new List<string>();
		/// <summary>
		/// Used as both the array size and the modulus in Run, so zero makes the modulo throw once
		/// any web exists.
		/// </summary>
		public int			        NumberOfThreads = 1;

		public WebMultiThreadInstruction2()
		{
			PropertyChanged += (s, args) =>
				{
					if (args.PropertyName == "WebAction")
					{
						// m_workers is null until the first Run.
						if(m_workers!=null)
							m_workers.ForEach(w => w.CancelAsync());
					}
				};
		}

        public override List<AbstractInstruction> GetSamples()
        {
            var result = new solreDor.Instructions.OnTheFlyInstruction()
            { 
                Tags = "SP|BATCH".Split('|'),
                BlockOnFail = "solreDor.Instructions.SP.WebMultiThreadInstruction2"
            };
            return new List<AbstractInstruction> { result };
        }

        public event WebActionHandler WebAction;

		public virtual void RunWebAction (SPWeb web)
		{
			// Handlers receive the web as the sender.
			if(WebAction!=null)
				WebAction(web, new WebActionEventArgs { Instruction = this, Logger = this });
		}

		public override void Run ()
		{
			m_workers = new List<BackgroundWorker>();
			{
				// Example: with 5 webs and 2 threads, the indices run 0,1,0,1,0, so slot 0 gets
				// webs 0, 2 and 4 and slot 1 gets webs 1 and 3. A slot stays null when there are
				// fewer webs than threads, and its worker then does nothing.
				var threadedWebLists = new List<string>[NumberOfThreads];
				using (var site = new SPSite(SharePointUrl))
				{
					using (var web = site.OpenWeb())
					{
						var webNames = site.AllWebs.Names;
						if(TargetWebs.Count>0)
							webNames = TargetWebs.ToArray();

						var webIndex = 0;
						for (int i = 0; i < webNames.Length; i++)
						{
							var threadListIndex = webIndex++ % NumberOfThreads;
							var threadedWebList = threadedWebLists[threadListIndex];
							if (threadedWebList == null)
							{
								threadedWebList = new List<string>();
								threadedWebLists[threadListIndex] = threadedWebList;
							}

							threadedWebList.Add(webNames[i]);
						}

						for (int threadIndex = 0; threadIndex < NumberOfThreads; threadIndex++)
						{
							var worker = new BackgroundWorker();
							{
								worker.WorkerReportsProgress = true;
								worker.WorkerSupportsCancellation = true;
								worker.DoWork += (s, dwe) =>
							{
								// As WebIterator's workers: each web opens from a site of its own, and
								// the done event is signalled even when a web action fails.
								var workerArgs = (object[])dwe.Argument;
								var webList = workerArgs[1] as List<string>;
								try
								{
									if (webList != null)
										webList.ForEach(url =>
										{
											using (var workerSite = new SPSite(SharePointUrl))
												RunWebAction(workerSite.OpenWeb(url));
										});
								}
								catch (Exception ex)
								{
									// Nothing reads the worker's own result, so a failure is logged here.
									LogException(ex);
								}
								finally
								{
									((AutoResetEvent)workerArgs[0]).Set();
								}
							};
							m_workers.Add(worker);
							}
						}
					}
				}

				var doneEvents = new List<AutoResetEvent>();
				for (var i = 0; i < m_workers.Count; i++)
				{
					var doneEvent = new AutoResetEvent(false);
					doneEvents.Add(doneEvent);
					var worker = m_workers[i];
					// The event goes first and the web list second, matching how DoWork unpacks
					// the argument.
					worker.RunWorkerAsync(new object[] { doneEvent, threadedWebLists[i] });
				}

				// WaitAll accepts at most 64 handles.
				WaitHandle.WaitAll(doneEvents.ToArray());
				// The list is cleared so that a later WebAction change finds no workers to cancel.
				m_workers.ForEach(w => w.Dispose());
				m_workers.Clear();
				return;
			}
		}
		private List<BackgroundWorker> m_workers;
    }
}
