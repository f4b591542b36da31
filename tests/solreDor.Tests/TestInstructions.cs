using System;
using System.ComponentModel;
using System.Configuration;
using System.Threading;
using solreDor.Instructions;

namespace solreDor.Tests
{
    /// <summary>
    /// A plug-in instruction for the tests: logs its text, waits until stopped if asked, fails if
    /// asked, and answers with its text (or the appSetting it names).
    /// </summary>
    public class EchoInstruction : AbstractInstruction
    {
        public string Text = string.Empty;
        public string Setting = string.Empty;
        public int WaitSeconds;
        public bool Fail;

        public override void Run()
        {
            NotifyInformation("Echo {0}", Text);
            for (int i = 0; i < WaitSeconds * 10 && !StopPending; i++) Thread.Sleep(100);
            if (StopPending) NotifyWarning("Stopped");
            if (Fail) throw new InvalidOperationException("Echo failed");
            Response = string.IsNullOrEmpty(Setting) ? Text : ConfigurationManager.AppSettings[Setting];
        }
    }

    [GUIAttrib(typeof(EchoInstruction))]
    public class EchoGui : IInstructionGUI
    {
        public event InstructionGUIUpdate OnInstructionUpdated;
        public AbstractInstruction GetInstruction() { return null; }
        public void InstructionPropertyChanged(object sender, PropertyChangedEventArgs e) { }
        public void SetInstruction(AbstractInstruction instr) { }
        public void SetInstructionControl(object ctrl) { }
        public Type TypeOfInstruction() { return typeof(EchoInstruction); }
        public void Dispose() { }
    }
}
