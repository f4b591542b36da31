/*
 * Starts the server in one of three ways: with no arguments both services run under the service
 * control manager; with "wcf" as the first argument the WCF service runs in the console and logs
 * there; with any other first argument one MSMQWorker runs on the configured queues and blocks the
 * thread until it completes.
 */
using System;
using System.Linq;
using System.Messaging;
using System.Transactions;
using System.Threading;
using solreDor.Instructions.DTO;
using System.ServiceProcess;
using System.ComponentModel;
using System.Diagnostics;

namespace solreDor.Instructions.Server
{
  internal class Program
  {
    static void Main(string[] args)
    {
      if (args.Length > 0)
      {
        Trace.WriteLine("Arguments");
        args.ToList().ForEach(i => Trace.WriteLine(i));

        if (args[0].Equals("wcf", StringComparison.InvariantCultureIgnoreCase))
        {
          InstructionWCFService wcfService = new InstructionWCFService();
          wcfService.NotifyEvent += wcfService_NotifyEvent;
          wcfService.InitWorker();
          // Blocking on Enter keeps the process, and with it the WCF service's worker, alive.
          Console.ReadLine();
          return;
        }

        new AdHocRunner().InitializeWorker();
      }
      else
        ServiceBase.Run(new ServiceBase[] { new InstructionService(), new InstructionWCFService() });
    }

    static void wcfService_NotifyEvent(LogEntry entry)
    {
      Console.WriteLine(string.Format("{0}", BaseLogDestination.GetMessage(entry)));
    }
    
    class AdHocRunner
    {
    
      LoggerClass loggerClass = new LoggerClass(InstructionService.ServiceTraceName);
      AutoResetEvent wait = new AutoResetEvent(false);

      internal void InitializeWorker()
      {
    loggerClass.NotifyVerbose("InitializeWorker");
    Properties.Settings settings = new Properties.Settings();
    MSMQWorker worker = new MSMQWorker(settings.RequestQueue, settings.ResponseQueue);
    worker.RunWorkerCompleted += worker_RunWorkerCompleted;
    worker.RunWorkerAsync();
    // Returns only after worker_RunWorkerCompleted sets wait, which happens once DoWork ends.
    WaitHandle.WaitAll(new AutoResetEvent[] { wait });
      }

      void worker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
      {
    loggerClass.NotifyVerbose("Worker Completed");
    // Releases the WaitAll in InitializeWorker, letting Main return.
    wait.Set();
      }
    } 

  }
}
