using System;
using solreDor.Instructions.DTO;
using System.Messaging;
using System.Diagnostics;
using System.Runtime.Remoting;

namespace solreDor.Instructions.Server
{
  /// <summary>
  /// contains the logic of the server processing requests. In a heavy setup this logic
  /// would be implemented in a separate application running on a separate machine. Needless
  /// to say, the communication with this application must be asynchronous and decoupled. This is
  /// perfectly achieved by using messaging: MSMQ
  /// </summary>
  public class InstructionEngine
  {
    #region fields

    private LoggerClass loggerClass = new LoggerClass(InstructionService.ServiceTraceName);

    #endregion

    /// <summary>
    /// Passes the engine's log entries to the worker that runs it.
    /// </summary>
    public event BubbleUpLogEvent RaiseNotifyEvent;

    public InstructionEngine()
    {
      loggerClass.NotifyEvent += delegate(LogEntry entry)
      {
        if (RaiseNotifyEvent != null)
          RaiseNotifyEvent(entry);
      };
    }

    #region public methods

    public string ProcessRequest(RequestBase request)
    {
      // Only the customer creation action is handled; any other action throws, which rolls the
      // queued request back in the caller.
      if (request.SoapAction.Equals(ActionType.CREATE_CUST, StringComparison.InvariantCultureIgnoreCase))
      {
        Guid guid = Guid.NewGuid();
        // Assumes a request with this action is a CreateCustomerRequest; otherwise custReq is null
        // and the next line throws.
        CreateCustomerRequest custReq = request as CreateCustomerRequest;
        // "B" formats the identifier with braces and hyphens, then upper case is applied.
        custReq.Customer.CustomerID = guid.ToString("B").ToUpper();
        Debug.WriteLine(string.Format("{0} {1}: {2}", custReq.Customer.LastName, custReq.Customer.FirstName, custReq.Customer.CustomerID));
        byte[] bytes = Toolz.Utility.SerializeObject(custReq.Customer);
        return System.Text.Encoding.UTF8.GetString(bytes);
      }
      else
        throw new ApplicationException("Unknown Soap Action");
    }

    #endregion
  }
}
