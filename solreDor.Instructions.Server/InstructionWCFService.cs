/*
 * Hosts the instruction server as a WCF endpoint inside a Windows service: OnStart builds and
 * opens the host, and OnStop or OnShutdown closes it. Log entries from this service's logger and
 * from the hosted server go through one handler. That handler traces each entry when the switch is
 * on, re-raises it through this service's NotifyEvent, and then commits the log. Host faults,
 * openings and unrecognised messages are only logged.
 */
using System;
using System.ServiceProcess;
using System.ServiceModel;
using solreDor.Instructions;
using System.Diagnostics;
using solreDor.Instructions.DTO;
using System.Timers;
using System.ServiceModel.Description;
using System.ServiceModel.Channels;

namespace solreDor.Instructions.Server
{
    public partial class InstructionWCFService : ServiceBase
    {
        public static String ServiceTraceName="WCFService";

        private BooleanSwitch bsProfile;

        LoggerClass loggerClass = new LoggerClass(ServiceTraceName);

        public InstructionWCFService()
        {
            InitializeComponent();
            //Added a CanShutdown to Initialize Component
            bsProfile = new BooleanSwitch(ServiceTraceName, "Define whether profile information is displayed");
            // Within the handler the order is trace first, then forward to NotifyEvent
            // subscribers, then CommitLog.
            loggerClass.NotifyEvent += delegate(LogEntry entry) 
                {
                    //.xml trace with flag: ServiceTraceName
                    Trace.WriteLineIf(bsProfile.Enabled,string.Format("{0}\t{1}", 
                        InstructionWCFService.ServiceTraceName ,
                        BaseLogDestination.GetMessage(entry)));

                    this.NotifyGeneric(entry);

                    loggerClass.CommitLog();

                };
        }

        /// <summary>
        /// Hosts the instruction server at the ServerUrl setting over BasicHttpBinding; UseMSMQ
        /// picks the queue backend instead of running instructions in this process.
        /// </summary>
        public void InitWorker()
        {
            Properties.Settings settings = Properties.Settings.Default;
            server = settings.UseMSMQ
                ? new WCFInstructionServer(settings.RequestQueue, settings.ResponseQueue)
                : new WCFInstructionServer();
            // Routes the server's log entries into this service's logger, so they also reach the
            // trace output and NotifyEvent.
            server.NotifyEvent += loggerClass.NotifyGeneric;
            // Because an instance is passed, the host serves this single object for every call,
            // with ServerUrl as the base address.
            myHost = new ServiceHost(server, new Uri(settings.ServerUrl));
            // Every size limit and reader quota is raised to its maximum, so large requests and
            // replies are not rejected by the default limits.
            Binding binding = new BasicHttpBinding
            {
                MaxReceivedMessageSize = int.MaxValue,
                MaxBufferSize = int.MaxValue,
                ReaderQuotas = System.Xml.XmlDictionaryReaderQuotas.Max
            };
            // An empty relative address places the endpoint at the ServerUrl base address itself.
            myHost.AddServiceEndpoint(typeof(IInstructionServer), binding, string.Empty);
            // ServiceHost adds a ServiceDebugBehavior by default, so Find returns it here; with
            // this setting, exception details are sent to clients inside faults.
            myHost.Description.Behaviors.Find<ServiceDebugBehavior>().IncludeExceptionDetailInFaults = true;
            myHost.Faulted += myHost_Faulted;
            myHost.Opened += myHost_Opened;
            myHost.UnknownMessageReceived += myHost_UnknownMessageReceived;
            // Open is synchronous; if it throws, the exception leaves OnStart and the service
            // fails to start.
            myHost.Open();
        }

        private void CloseWorker()
        {
            if (myHost != null)
            {
                // Close waits at most one minute for the host to finish closing and throws a
                // timeout error if it cannot; a faulted host can't be closed and is aborted.
                if (myHost.State == CommunicationState.Faulted)
                    myHost.Abort();
                else
                    myHost.Close(TimeSpan.FromMinutes(1));
            }
        }

        public event BubbleUpLogEvent NotifyEvent;

        /// <summary>
        /// Does nothing when NotifyEvent has no subscribers.
        /// </summary>
        public virtual void NotifyGeneric(LogEntry entry)
        {
            if (this.NotifyEvent != null)
                NotifyEvent(entry);
        }


        protected override void OnStart(string[] args)
        {
            loggerClass.NotifyVerbose(" Start");
            InitWorker();
            loggerClass.NotifyVerbose(" Complete");

        }

        protected override void OnStop()
        {
            loggerClass.NotifyVerbose(" Start");
            CloseWorker();
            loggerClass.NotifyVerbose(" Complete");
        }

        protected override void OnShutdown()
        {
            // The host is closed before the base shutdown handling runs.
            CloseWorker();
            base.OnShutdown();
        }

        private void myHost_Faulted(object sender, EventArgs e)
        {
            loggerClass.NotifyError("Host Faulted");
        }

        private void myHost_Opened(object sender, EventArgs e)
        {
            loggerClass.NotifyVerbose("Host Opened");
        }

        private void myHost_UnknownMessageReceived(object sender, System.ServiceModel.UnknownMessageReceivedEventArgs e)
        {
            loggerClass.NotifyWarning("UnknownMessageReceived");
        }

        private ServiceHost myHost;
        private WCFInstructionServer server;
    }
}
