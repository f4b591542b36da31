/*
 * Runs an AbstractInstruction on a BackgroundWorker thread, taking either the instruction alone or
 * an object array holding it and an AutoResetEvent. After Execute, the response and result table
 * go out through ReportProgress at 98 and 99, each tagged by a string in the array's first slot.
 */
using solreDor.Instructions.DownloadSpider;
using System.Runtime.Serialization.Json;
using System.IO;
using System.Threading;
using System.Xml.Serialization;
using solreDor.Instructions.Helpers;
using solreDor.Instructions.DTO.Extensions;
using file = System.IO.File;

namespace solreDor.Instructions.Server {
    public class MyRunner: System.ComponentModel.BackgroundWorker {
        AbstractInstruction instr;
        public MyRunner() {
            this.WorkerSupportsCancellation = true;
            this.WorkerReportsProgress = true;
        }

        /// <summary>
        /// Requests worker cancellation and also sets StopPending on the instruction currently
        /// held, if one exists.
        /// </summary>
        public void Cancel() {
            this.CancelAsync();
            if (instr != null) {
                instr.StopPending = true;
            }
        }

        protected override void OnDoWork(System.ComponentModel.DoWorkEventArgs e) {
            base.OnDoWork(e);


            instr = null;
            AutoResetEvent done = null;
            if (e.Argument is AbstractInstruction) {
                instr = e.Argument as AbstractInstruction;
            } else {
                // Any other argument is read as an array with the instruction at index 0 and the
                // event at index 1.
                var args = e.Argument as object[];
                instr = args[0] as AbstractInstruction;
                done = args[1] as AutoResetEvent;
            }

            try {
                instr.PrintConfiguration();

                instr.Execute();
                base.ReportProgress(98, new[] { "Response", instr.Response });
                base.ReportProgress(99, new object[] { "ResulTable", instr.ResultTable });
            } finally {
                // The event is set in finally, so a waiting caller resumes even when Execute
                // throws.
                if (done != null) {
                    done.Set();
                }
            }
        }
    }

}
