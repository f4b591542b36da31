namespace solreDor.Instructions {
    public delegate void InspectHandler(object props, InspectArgs e);
    /// <summary>
    /// What an instruction hands to its Inspect listeners.
    /// </summary>
    public class InspectArgs : System.EventArgs {
        public string Message;
    }
    /// <summary>
    /// This passes the editor and its instruction, as a raw string, to subscribers.
    /// </summary>
    public delegate void InstructionGUIUpdate(IInstructionGUI gui, string rawInstruction);
}
