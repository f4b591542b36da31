/*
 * Runs a Windows service that repeatedly waits on a thread-pool timer, then runs a queue worker
 * built from the request and response queue settings; when that worker completes, the service
 * disposes it and arms the timer again. OnStart clears the cancel flag and arms the first wait,
 * MyTimerEvent starts the worker, and worker_RunWorkerCompleted and CloseWorker close the loop,
 * while StopWorker breaks it. The wait handle, the worker reference and the cancel flag are shared
 * by the service control thread, the thread-pool callback and the worker's completion handler. A
 * separate installer registers a service under the configured name.
 */
using System;
using System.ServiceProcess;
using System.ServiceModel;
using solreDor.Instructions;
using System.Diagnostics;
using solreDor.Instructions.DTO;
using System.Timers;
using System.Threading;
using System.Runtime.Remoting;
using System.ComponentModel;
using solreDor.Instructions.Server.Properties;
using System.Configuration.Install;

namespace solreDor.Instructions.Server
{
    public partial class InstructionService : ServiceBase
    {
        /// <summary>
        /// Used both as the trace switch name and as the name passed to LoggerClass, so this switch
        /// name in configuration controls the trace output.
        /// </summary>
        public static String ServiceTraceName="WindowsService";

        /// <summary>
        /// Lock object for unregistering the wait handle, which is reached from the timer callback,
        /// the worker completion handler and the stop path.
        /// </summary>
        private Object sync = new Object();

        /// <summary>
        /// Current thread-pool registration on ev; InitializeTimer replaces it each time it arms a
        /// wait.
        /// </summary>
        private RegisteredWaitHandle myHandle;

        /// <summary>
        /// Created unsignaled, so a registered wait normally ends by timing out.
        /// </summary>
        private AutoResetEvent ev = new AutoResetEvent(false);
        /// <summary>
        /// Set by StopWorker and cleared by OnStart; while it is set no new timer is registered and
        /// no worker is started, so the wait-and-run cycle ends.
        /// </summary>
        private Boolean cancel = false;
        
        private BooleanSwitch bsProfile;
        private WaitOrTimerCallback callback;

        LoggerClass loggerClass = new LoggerClass(ServiceTraceName);

        public InstructionService()
        {
            InitializeComponent();
            //Added a CanShutdown to Initialize Component
            callback = MyTimerEvent;
            // Each entry the logger raises is written to trace only when this switch is enabled;
            // CommitLog is called either way.
            bsProfile = new BooleanSwitch(ServiceTraceName, "Define whether profile information is displayed");
            loggerClass.NotifyEvent += delegate(LogEntry entry)
            {
                //.xml trace with flag: ServiceTraceName
                Trace.WriteLineIf(bsProfile.Enabled, string.Format("{0}\t{1}",
                    InstructionService.ServiceTraceName,
                    BaseLogDestination.GetMessage(entry)));
                loggerClass.CommitLog();
            };

        }

        /// <summary>
        /// Runs once per registration and behaves the same whether the wait timed out or ev was
        /// signaled: it drops the spent registration and starts a worker unless StopWorker has set
        /// cancel in the meantime.
        /// </summary>
        private void MyTimerEvent(object state, Boolean timedOut)
        {
            UnregisterHandle();
            if (!cancel)
                InitializeWorker();
        }

        protected override void OnStart(string[] args)
        {
            loggerClass.NotifyVerbose(" Start");
            // Reset so that a restart after a stop arms the timer again, because InitializeTimer
            // checks this flag.
            cancel = false;
            InitializeTimer();
            loggerClass.NotifyVerbose(" Complete");
        }

        protected override void OnStop()
        {
            loggerClass.NotifyVerbose(" Start");
            StopWorker();
            loggerClass.NotifyVerbose(" Complete");
        }

        protected override void OnShutdown()
        {
            // Base shutdown handling runs before the worker is stopped.
            base.OnShutdown();
            StopWorker();
        }

        private void InitializeWorker()
        {
            loggerClass.NotifyVerbose("InitializeWorker");

            // A fresh Settings instance is read on each run, so the queue paths come from the
            // application configuration or fall back to the local private requestQueue and
            // responseQueue defaults.
            Settings settings = new Settings();

            worker = new MSMQWorker(settings.RequestQueue, settings.ResponseQueue);
            // Completion leads to CloseWorker, which disposes this worker and arms the next wait.
            worker.RunWorkerCompleted += worker_RunWorkerCompleted;
            worker.RunWorkerAsync();


        }

        private void StopWorker()
        {
            loggerClass.NotifyVerbose(" Start");
            
            // StopWorker cancels the worker and wakes its wait, and the pending timer is dropped;
            // the worker ends later and its completion handler still runs.
            if (worker != null && worker.IsBusy)
            {
                loggerClass.NotifyVerbose("Cancelling worker");
                worker.StopWorker();
            }

            // Set after the worker is asked to stop, so its later completion reaches
            // InitializeTimer with cancel set and no new wait is armed.
            cancel = true;
            UnregisterHandle();
            loggerClass.NotifyInformation("Cancelation pending");
        }

        private void worker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            loggerClass.NotifyVerbose("Worker Completed");
            CloseWorker();
        }

        private void CloseWorker()
        {
            if (worker != null)
            {
                worker.RunWorkerCompleted -= worker_RunWorkerCompleted;
                worker.Dispose();
                worker = null;
            }

            // Arms the next wait; when cancel is set this only logs, which ends the cycle.
            InitializeTimer();
        }

        private void InitializeTimer()
        {
            UnregisterHandle();

            if (!cancel)
            {
                // Waits up to 3600 ms (3.6 s) on ev; because executeOnlyOnce is true, MyTimerEvent
                // is called a single time per registration.
                myHandle = ThreadPool.RegisterWaitForSingleObject(ev, callback, null, 3600, true);
                loggerClass.NotifyVerbose("Timer initialized");
            }
            else
            {
                loggerClass.NotifyVerbose("Cancel Pending - Timer will not be initialized");
            }


        }

        private void UnregisterHandle()
        {
            lock (sync)
            {
                if (myHandle != null)
                {
                    // Passing null cancels the pending wait without signaling any wait object.
                    myHandle.Unregister(null);
                    loggerClass.NotifyVerbose("Unregister Handle");
                }
            }
        }

        private MSMQWorker worker;
    }

    /// <summary>
    /// Registers a service named by the ServiceName setting (default InstructionService), running
    /// as LocalService and starting automatically.
    /// </summary>
    [RunInstaller(true)]
    public class InstructionServiceInstaller : System.Configuration.Install.Installer
    {
      public InstructionServiceInstaller()
      {
        string serviceName = Properties.Settings.Default.ServiceName;
        ServiceProcessInstaller processInstaller = new ServiceProcessInstaller();
        ServiceInstaller serviceInstaller = new ServiceInstaller();
        processInstaller.Account = ServiceAccount.LocalService;
        serviceInstaller.StartType = ServiceStartMode.Automatic;
        serviceInstaller.ServiceName = serviceName;
        serviceInstaller.DisplayName = serviceName;
        Installers.Add(processInstaller);
        Installers.Add(serviceInstaller);
        processInstaller.AfterInstall += processInstaller_AfterInstall;
      }

      void processInstaller_AfterInstall(object sender, InstallEventArgs e)
      {
      }
    }
}
