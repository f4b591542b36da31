/*
 * Exposes instruction running as a single-instance WCF service that forwards every call to one of
 * two back ends, chosen by the constructor. With queue paths, MSMQProxy posts raw instructions to
 * a queue and reads log entries back by id. Without them, InternalProxy deserializes each
 * instruction, runs it on the thread pool, and keeps its status, logs, response and result table
 * in memory. Both back ends' log events are re-raised through NotifyGeneric. A caller submits with
 * RunInstruction, keeps the returned id, then polls the other methods with it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Messaging;
using System.ServiceModel;
using System.Threading;
using solreDor.Instructions.DTO;
using solreDor.Instructions.DTO.Extensions;

namespace solreDor.Instructions.Server {
    /// <summary>
    /// Single instance mode means one object, and so one proxy with its list of runs, serves every
    /// call.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single)]
    public class WCFInstructionServer : LoggedClass, IInstructionServer {

        IInstructionServer proxy = null;

        public WCFInstructionServer(string queuePath, string responseQueuePath) {
            MSMQProxy prox = new MSMQProxy(queuePath, responseQueuePath);
            prox.NotifyEvent += NotifyGeneric;
            this.proxy = prox;
        }
        public WCFInstructionServer() {
            InternalProxy prox = new InternalProxy();
            prox.NotifyEvent += NotifyGeneric;
            this.proxy = prox;
        }


        class MSMQProxy : LoggedClass, IInstructionServer {
            MSMQCoordinator msmqClient;

            public MSMQProxy(string queuePath, string responseQueuePath) {
                string queue = queuePath.Trim();
                string responseQueue = responseQueuePath.Trim();
                msmqClient = new MSMQCoordinator(queue, responseQueue);
                msmqClient.NotifyEvent += NotifyGeneric;
            }
            public string Cancel(string id) {
                throw new NotImplementedException();
            }

            public string GetServerStatus() {
                return "Running";
            }

            /// <summary>
            /// Returns whatever SendMessage returns, which the outer RunInstruction logs as the
            /// correlation id.
            /// </summary>
            public string RunInstruction(string rawInst) {

                return msmqClient.SendMessage(rawInst);
            }

            /// <summary>
            /// Asks TryGetResponse for a response to id with the argument 5. It accepts a single
            /// LogEntry or a list of them and re-raises each one; any other body is only logged.
            /// With no response, the list is empty.
            /// </summary>
            public List<LogEntry> GetLogs(string id) {
                Message msg = null;
                List<LogEntry> res = new List<LogEntry>();
                if (msmqClient.TryGetResponse(id, 5, out msg)) {
                    if(msg.Body is LogEntry) {
                        var entry = msg.Body as LogEntry;
                        NotifyGeneric(entry);
                        res.Add(entry);
                    }else if(msg.Body is List<LogEntry>) {
                        var entries = msg.Body as List<LogEntry>;

                        entries.ForEach(i => {
                            NotifyGeneric(i);
                            res.Add(i);
                        });
                    }else {
                        NotifyInformation("Response: {0}", msg.Body); 
                    }
                    
                }
                return res;
            }

            public string InstructionStatus(string id) {
                throw new NotImplementedException();
            }

            public System.Data.DataTable GetResultTable(string id) {
                throw new NotImplementedException();
            }

            public string GetResponse(string id) {
                throw new NotImplementedException();
            }
        }


        class InternalProxy : LoggedClass, IInstructionServer {
            private bool loaded = false;
            AssemblyManager assemblyManager;

            /// <summary>
            /// The locks are static and shared across instances, while runs belongs to each
            /// instance.
            /// </summary>
            private static object RunsLock = new object();
            private static string ServerAvailable = "Available";
            private static string SubmittedStatus = "Submitted";
            private static string CompletedStatus = "Completed";
            private static string CancelledStatus = "Cancelled";

            private static object LogLock = new object();

            /// <summary>
            /// Every submitted run stays here for the life of the instance; lookups go through
            /// GetInfo under RunsLock.
            /// </summary>
            List<ExecutionInfo> runs = new List<ExecutionInfo>();


            public InternalProxy() {
            }

            /// <summary>
            /// Loads assemblies from the folder holding the executing assembly. RunInstruction
            /// calls this once, before the first instruction type is looked up.
            /// </summary>
            private void LoadAssemblies() {
                assemblyManager = new AssemblyManager();
                assemblyManager.NotifyEvent += NotifyGeneric;
                DirectoryInfo di = new DirectoryInfo(Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location));
                assemblyManager.LoadFromPath(di);
            }


            /// <summary>
            /// Only sets StopPending and the Cancelled status; the worker thread is not
            /// interrupted. A run cancelled while executing is set to Completed when its worker
            /// finishes.
            /// </summary>
            public string Cancel(string id) {
                ExecutionInfo info = GetInfo(id);
                if (info == null) return "Id not found";
                if (info.Status == CompletedStatus) return "Already Completed";
                info.Instruction.StopPending = true;
                info.Status = CancelledStatus;
                return CancelledStatus;
            }

            public string GetServerStatus() {
                return ServerAvailable;
            }

            /// <summary>
            /// A raw instruction whose type is missing, abstract or not an AbstractInstruction is
            /// rejected with InvalidOperationException. Otherwise it is deserialized, recorded as
            /// Submitted and started, and the run's Id is returned at once without waiting for the
            /// result.
            /// </summary>
            public string RunInstruction(string rawInst) {
                if (!loaded) {
                    LoadAssemblies();
                    loaded = true;
                }

                Type type = InstructionCoordinator.GetTypeFromRawInstruction(rawInst);
                if (type == null || !typeof(AbstractInstruction).IsAssignableFrom(type) || type.IsAbstract) {
                    throw new InvalidOperationException("The submitted type is not an instruction.");
                }
                var instr = (AbstractInstruction)InstructionCoordinator.Desearilize(type, rawInst);


                ExecutionInfo info = new ExecutionInfo() { Instruction = instr, Status = SubmittedStatus };
                SubmitInfo(info);
                return info.Id;
            }

            private void SubmitInfo(ExecutionInfo info) {
                lock (RunsLock) runs.Add(info);
                // GetServerStatus always returns ServerAvailable here, so each submission starts
                // right away.
                if (GetServerStatus() == ServerAvailable) {
                    RunInfo(info);
                }

            }
            /// <summary>
            /// Runs one instruction on a thread-pool thread. Its log events are forwarded and
            /// buffered in Logs under LogLock for GetLogs to drain. Response and ResultTable are
            /// copied only if Execute returns normally; an exception is logged through the
            /// instruction, so it lands in Logs too. Afterwards the status becomes Completed and
            /// TryNext looks for a waiting run.
            /// </summary>
            private void RunInfo(ExecutionInfo submitted) {
                ThreadPool.QueueUserWorkItem(delegate (object o) {
                    var info = GetInfo(submitted.Id);
                    info.Instruction.NotifyEvent += delegate (LogEntry entry) {
                        NotifyGeneric(entry);
                        lock (LogLock) { info.Logs.Add(entry); };
                    };

                    info.StartTime = DateTime.Now;
                    info.Instruction.NotifyVerbose("Remote Start Time: {0}", info.StartTime.Value.ToString());
                    info.Status = "Running";
                    try {
                        info.Instruction.Execute();
                        info.Response = info.Instruction.Response;
                        info.ResultTable = info.Instruction.ResultTable;
                    } catch (Exception ex) {
                        info.Instruction.NotifyException(ex);
                    }
                    info.EndTime = DateTime.Now;
                    info.Instruction.NotifyVerbose("Remote End Time: {0}", info.EndTime.Value.ToString());
                    Thread.Sleep(1000);
                    info.Status = CompletedStatus;


                    TryNext();

                });
                // Set on the caller's thread right after queueing, so the run leaves Submitted
                // before the worker starts and TryNext will not pick it.
                submitted.Status = "Running";
            }
            private void RunInfoOld(ExecutionInfo info) {
            }

            /// <summary>
            /// Starts the earliest run still marked Submitted, if there is one.
            /// </summary>
            private void TryNext() {
                ExecutionInfo cur;
                lock (RunsLock) cur = runs.FirstOrDefault(i => i.Status == SubmittedStatus);
                if (cur != null) {
                    RunInfo(cur);
                }
            }

            public string InstructionStatus(string id) {
                var info = GetInfo(id);
                if (info != null) {
                    return info.Status;
                }
                return "Id not found";
            }

            private ExecutionInfo GetInfo(string id) {
                ExecutionInfo info;
                lock (RunsLock) info = runs.FirstOrDefault(i => i.Id == id);
                return info;
            }


            /// <summary>
            /// Drains the buffer: entries are returned once and removed, so repeated polls give
            /// only new entries. An unknown id gives an empty list.
            /// </summary>
            public List<LogEntry> GetLogs(string id) {
                List<LogEntry> res = new List<LogEntry>();
                ExecutionInfo info = GetInfo(id);
                if (info != null && info.Logs.Count > 0) {
                    lock (LogLock) {
                        res.AddRange(info.Logs.ToArray());
                        info.Logs.Clear();
                    };
                }
                return res;
            }

            /// <summary>
            /// Null for an unknown id; otherwise whatever the run has stored, which is set only
            /// after Execute returns normally.
            /// </summary>
            public System.Data.DataTable GetResultTable(string id) {
                ExecutionInfo info = GetInfo(id);
                if (info != null) {
                    return info.ResultTable;
                }
                return null;
            }

            public string GetResponse(string id) {
                ExecutionInfo info = GetInfo(id);
                if (info != null) {
                    return info.Response;
                }
                return null;
            }
        }

        public string Cancel(string id) {
            return proxy.Cancel(id);
        }

        public string InstructionStatus(string id) {
            return proxy.InstructionStatus(id);
        }

        /// <summary>
        /// An explicit interface member, reachable only through an IInstructionServer reference.
        /// </summary>
        System.Data.DataTable IInstructionServer.GetResultTable(string id) {
            return proxy.GetResultTable(id);
        }

        public string GetResponse(string id) {
            return proxy.GetResponse(id);

        }

        /// <summary>
        /// Logs the raw instruction at verbose level, and the returned id at information level,
        /// around the forwarded call.
        /// </summary>
        public string RunInstruction(string rawInst) {
            NotifyInformation("Incoming Request");
            NotifyVerbose(rawInst);

            string res = proxy.RunInstruction(rawInst);
            NotifyInformation("Correlation Id: {0}", res);


            return res;
        }

        public List<LogEntry> GetLogs(string id) {
            NotifyInformation("Incoming Request: {0}", id);
            var res = proxy.GetLogs(id);
            NotifyInformation("Response: # of logs: {0}", res.Count);
            return res;            
        }

        public string GetServerStatus() {
            return proxy.GetServerStatus();
        }

    }
}
