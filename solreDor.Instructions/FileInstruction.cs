namespace solreDor.Instructions {
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Xml.Serialization;
    using System.Net.Mail;
    using System.IO;
    using solreDor.Instructions.DTO;
    

    public class FileInstruction : AbstractInstruction {
        
        AbstractInstruction instr;
        
        public string Path = string.Empty;

        bool bubbleUp = true;
        public FileInstruction() {
            this.PropertyChanged += this.FileInstruction_PropertyChanged;
        }
        public override List<AbstractInstruction> GetSamples() {
            List<AbstractInstruction> samples = new List<AbstractInstruction>();

            FileInstruction sample = new FileInstruction();
            sample.InstanceId = "File Instruction";
            samples.Add(sample);

            return samples;
        }


        public override void Run() {
            // Each Run reloads the definition from Path, replacing any step loaded earlier.
            instr = InstructionCoordinator.DesearilizeFromFile(Path);
            instr.ResultTable = this.ResultTable;
            instr.Response = this.Response;
            instr.NotifyEvent += this.NotifyGeneric;
            instr.PropertyChanged += (sender, e) => {
                if (bubbleUp) {
                    this.BubbleUpOnPropertyChanged(sender as AbstractInstruction, e.PropertyName);
                }
            };

            
            instr.OnInspect += instr_OnInspect;
            
            instr.Execute();
            


            // Takes back the loaded step's results after Execute returns, replacing what was
            // handed over.
            this.ResultTable = instr.ResultTable;
            this.Response = instr.Response;
        }

        void instr_OnInspect(object prop, InspectArgs e) {
            this.Inspect(prop, e);
        }

        void FileInstruction_PropertyChanged(object sender, PropertyChangedEventArgs e) {
            // Stop requests reach the loaded step only while it exists; before Run loads it, instr
            // is null and the change is ignored.
            if (e.PropertyName == "StopPending" && instr != null) {
                NotifyVerbose("Property Changed : {0}", e.PropertyName);
                // Copies only on a difference, so no change event is raised when the flags already
                // match.
                if (instr.StopPending != StopPending) {
                    // Suppresses forwarding while the stop flag is pushed down, so the loaded
                    // step's own PropertyChanged for StopPending is not bubbled back up as if it
                    // came from inside.
                    bubbleUp = false;
                    instr.StopPending = this.StopPending;
                    bubbleUp = true;
                }
            }

        }
    }
}
