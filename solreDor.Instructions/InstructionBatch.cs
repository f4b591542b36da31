namespace solreDor.Instructions
{
    using System.Collections.Generic;
    using solreDor.Instructions.DTO;

    /// <summary>
    /// Runs its instructions in order, each one's logs passed on; it stops before the next one when
    /// a stop is requested. Response and ResultTable are the last instruction's.
    /// </summary>
    public class InstructionBatch : AbstractInstruction
    {
        public List<AbstractInstruction> Instructions = new List<AbstractInstruction>();

        public InstructionBatch()
        {
            this.PropertyChanged += (s, e) =>
            {
                if (e.PropertyName == "StopPending" && StopPending)
                    Instructions.ForEach(i => i.StopPending = true);
            };
        }

        public override void Run()
        {
            foreach (var instruction in Instructions)
            {
                if (StopPending) break;
                NotifyVerbose("Running {0}", instruction.ToString());
                instruction.NotifyEvent += this.NotifyGeneric;
                instruction.Execute();
                this.Response = instruction.Response;
                this.ResultTable = instruction.ResultTable;
            }
        }
    }
}
