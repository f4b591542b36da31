/*
 * Contract for a disposable editor of an AbstractInstruction. It takes an instruction and a
 * control, hands the instruction back, and raises OnInstructionUpdated with itself and a raw
 * instruction string.
 */
using System;
using System.ComponentModel;

namespace solreDor.Instructions
{
    public interface IInstructionGUI : IDisposable
    {
        event InstructionGUIUpdate OnInstructionUpdated;

        AbstractInstruction GetInstruction();

        void InstructionPropertyChanged(object sender, PropertyChangedEventArgs e);

        void SetInstruction(AbstractInstruction instr);

        void SetInstructionControl(object ctrl);

        Type TypeOfInstruction();
    }
}
