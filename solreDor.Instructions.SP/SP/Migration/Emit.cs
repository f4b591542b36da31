using System;

namespace solreDor.Instructions.SP.Migration
{
    /// <summary>
    /// The migration's hooks: PreCall is raised with a stage's result before it is written, errors
    /// go to the instruction's log.
    /// </summary>
    public static class Emit
    {
        public static event Action<AbstractInstruction, string> PreCall;

        public static void OnPreCall(AbstractInstruction instruction, string result)
        {
            var handler = PreCall;
            if (handler != null)
                handler(instruction, result);
        }

        public static void OnError(AbstractInstruction instruction, Exception ex)
        {
            instruction.LogException(ex);
        }
    }
}
