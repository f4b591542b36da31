/*
 * Carries the instruction running a web action and the logger it writes through, with
 * cancellation.
 */
using System.ComponentModel;
using solreDor.Instructions;
using solreDor.Instructions.DTO;

namespace fenmemex.SPServices.Instructions
{
    public class WebActionEventArgs : CancelEventArgs
    {
        public AbstractInstruction Instruction;
        public LoggedClass Logger;
    }
}
