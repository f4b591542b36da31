using System;
using System.ComponentModel;
using solreDor.Instructions.DTO;
using System.Threading;
using System.Messaging;
using System.ServiceProcess;
using System.Configuration.Install;
using System.Transactions;

namespace solreDor.Instructions.Server
{
  /// <summary>
  /// Pulls requests from one transactional queue and writes one string reply per request to
  /// another, on a background thread until stopped.
  /// </summary>
  public class MSMQWorker : BackgroundWorker
  {
    #region fields

    private LoggerClass loggerClass = new LoggerClass(InstructionService.ServiceTraceName);
    private AutoResetEvent wait = new AutoResetEvent(false);
    // arguments
    private string requestQueue = string.Empty;
    private string responseQueue = string.Empty;

    private bool stop = false;

    #endregion

    #region c'tors

    public MSMQWorker(string reqQueue, string respQueue)
    {
      requestQueue = reqQueue;
      responseQueue = respQueue;
      DoWork += MSMQWorker_DoWork;
      WorkerSupportsCancellation = true;
    }

    #endregion

    #region public methods

    public void StopWorker()
    {
      loggerClass.NotifyVerbose("trying to stop MSMQWorker");

      // Cancellation alone is seen only between receives; setting the event also wakes the wait so
      // the loop checks it without a 10 second delay.
      CancelAsync();
      stop = true;
      wait.Set();
      if (CancellationPending)
        loggerClass.NotifyVerbose("MSMQWorker Cancellation Pending ");
      else
        loggerClass.NotifyVerbose("MSMQWorker NOT Cancellation Pending ");
    }

    #endregion

    #region private methods

    void MSMQWorker_DoWork(object sender, DoWorkEventArgs e)
    {
      loggerClass.NotifyVerbose("Entering MSMQWorker_DoWork");

      BackgroundWorker worker = (BackgroundWorker)sender;

      if (worker.CancellationPending)
      {
        e.Cancel = true;
        loggerClass.NotifyVerbose("MSMQWorker received cancellation");
      }
      else 
      {
        MessageQueue requestMsgQ = new MessageQueue(requestQueue);
        // A request's root element names its own type; Mono tries the types in this order and
        // can't go back to the start of the body after a miss, so the one request type comes first.
        (requestMsgQ.Formatter as XmlMessageFormatter).TargetTypes = new Type[] { typeof(CreateCustomerRequest), typeof(RequestBase) };
        MessageQueue responseMsgQ = new MessageQueue(responseQueue);
        (responseMsgQ.Formatter as XmlMessageFormatter).TargetTypeNames = new string[] { typeof(string).FullName };

        // The loop body runs only when the 10 second wait times out, so a Set from StopWorker ends
        // the loop at once; each pass then waits in Receive at most a second for a message.
        while (!wait.WaitOne(10000))
        {
          if (worker.CancellationPending)
          {
            e.Cancel = true;
            loggerClass.NotifyVerbose("HostingWorker received cancellation");
            break;
          }

          // Receive and Send join this queue transaction (Mono's queues have no Automatic
          // transactions), so the request is removed and the reply queued together, or neither
          // if the transaction is disposed without Commit.
          using (MessageQueueTransaction transaction = new MessageQueueTransaction())
          {
            transaction.Begin();
            loggerClass.NotifyVerbose("start receive request message queue");

            Message requestMsg = null;
            try
            {
              requestMsg = requestMsgQ.Receive(TimeSpan.FromSeconds(1), transaction);
            }
            catch (MessageQueueException ex) when (ex.MessageQueueErrorCode == MessageQueueErrorCode.IOTimeout || ex.MessageQueueErrorCode == MessageQueueErrorCode.Generic)
            {
              // No request within the second (Mono reports the timeout as Generic): the pass is empty.
            }
            if (requestMsg != null)
            {
              InstructionEngine instructionEngine = new InstructionEngine();
              instructionEngine.RaiseNotifyEvent += instructionEngine_RaiseNotifyEvent;
              loggerClass.Notify(string.Format("received new message at {0}", DateTime.Now), LogLevel.INFO, LogType.TECHNICAL);
              // A body that is not a RequestBase, or an exception from the engine, leaves the
              // transaction without Commit and rolls the request back onto its queue.
              string responseString = instructionEngine.ProcessRequest((RequestBase)requestMsg.Body);
              Message responseMessage = new Message(responseString, new XmlMessageFormatter(new string[] { typeof(string).FullName }));
              responseMsgQ.Send(responseMessage, transaction);
            }
            // Commit is reached even when no message was handled, so an empty pass still
            // commits.
            transaction.Commit();
            loggerClass.NotifyVerbose("end receive request message queue");
          }
        }
      }
    }

    /// <summary>
    /// Since the workers runs on another thread, we must bubble up the log event to release the log
    /// so that it can be displayed in the calling forms UI
    /// </summary>
    /// <param name="entry"></param>
    void instructionEngine_RaiseNotifyEvent(LogEntry entry)
    {
      loggerClass.Notify(entry);
    }

    #endregion
  }
}
