using System;
using solreDor.Instructions.UI;

namespace solreDor.Instructions.GUI
{
    /// <summary>
    /// The editor's driver of one instruction control: it makes the control, hands it the driver and
    /// the XML control, and puts the XML that the control produces into the XML control. XmlResult
    /// is the instruction's XML as the XML control holds it.
    /// </summary>
    public class InstructionControlDriver
    {
        public readonly IInstructionGUI Gui;
        public readonly XmlInstructionControl XmlControl = new XmlInstructionControl();

        /// <summary>An error that the control reported (InstructionError).</summary>
        public event Action<InstructionError> OnError;

        public InstructionControlDriver(Type guiType, AbstractInstruction instruction)
        {
            XmlControl.SetInstructionContent(instruction.Serialize());
            Gui = (IInstructionGUI)Activator.CreateInstance(guiType);
            Gui.SetInstructionControl(this);
            Gui.SetInstructionControl(XmlControl);
            Gui.SetInstruction(instruction);
            Gui.OnInstructionUpdated += (gui, xml) => XmlControl.SetInstructionContent(xml);
        }

        public string XmlResult
        {
            get { return XmlControl.Text; }
        }

        internal void Report(InstructionError error)
        {
            if (OnError != null) OnError(error);
        }
    }

    /// <summary>
    /// An error met by an instruction's control, reported through its driver.
    /// </summary>
    public class InstructionError
    {
        public string Message;

        public static InstructionError GetInstructionError(InstructionControlDriver drv, Exception ex)
        {
            var error = new InstructionError { Message = ex.GetType().Name + ": " + ex.Message };
            drv.Report(error);
            return error;
        }
    }
}
