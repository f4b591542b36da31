using solreDor.Instructions.DTO;
using System.ComponentModel;
using System.ServiceProcess;
using System.Configuration.Install;
using System.Threading;
using solreDor.Instructions;

namespace solreDor.Instructions.Server
{
  public class InstructionService : ServiceBase
  {
    #region cons

    private LoggerClass loggerClass = new LoggerClass("xInstructionService", InstructionService.ServiceTraceName);

    private MSMQWorker worker = null;
    private AutoResetEvent wait = new AutoResetEvent(false);
    private bool stop = false;

    public static string ServiceTraceName
    {
      get { return "xInstructionService"; }
    }

    #endregion

    protected override void OnStart(string[] args)
    {
      this.worker = new MSMQWorker(Properties.Settings.Default.RequestQueue, Properties.Settings.Default.ResponseQueue);
      this.worker.RunWorkerCompleted += new System.ComponentModel.RunWorkerCompletedEventHandler(worker_RunWorkerCompleted);
      this.worker.RunWorkerAsync();
      // OnStart does not return until the worker completes, because the loop waits on the
      // completion signal.
      while (!this.stop)
      {
        this.wait.WaitOne();
      }
    }

    void worker_RunWorkerCompleted(object sender, System.ComponentModel.RunWorkerCompletedEventArgs e)
    {
      this.wait.Set();
    }

    protected override void OnStop()
    {
      loggerClass.NotifyVerbose("OnStop called");
      if (worker != null)
        worker.StopWorker();
      // Waits for the worker to signal completion, logging each second until it does.
      while (!this.wait.WaitOne(1000))
      {
        loggerClass.NotifyVerbose("XInstructionService is stopping...");
      }
      loggerClass.NotifyVerbose("XInstructionService stopped");
    }

  }

  [RunInstaller(true)]
  public class InstructionServiceInstaller : Installer
  {
    public InstructionServiceInstaller()
    {
      string serviceName = Properties.Settings.Default.ServiceName;
      ServiceProcessInstaller ServiceProcessInstallerX = new ServiceProcessInstaller();
      ServiceInstaller ServiceInstallerX = new ServiceInstaller();
      // LocalService runs the service with limited local rights, so that account needs access to
      // both queues.
      ServiceProcessInstallerX.Account = ServiceAccount.LocalService;
      ServiceInstallerX.StartType = ServiceStartMode.Automatic;
      // Name and display name both come from settings, so the installed name matches the
      // ServiceName setting at install time.
      ServiceInstallerX.ServiceName = serviceName;
      ServiceInstallerX.DisplayName = serviceName;
      Installers.Add(ServiceProcessInstallerX);
      Installers.Add(ServiceInstallerX);
      ServiceProcessInstallerX.AfterInstall += new InstallEventHandler(ServiceProcessInstallerX_AfterInstall);
    }

    void ServiceProcessInstallerX_AfterInstall(object sender, InstallEventArgs e)
    {
    }
  }

}
