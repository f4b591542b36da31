namespace solreDor.Instructions {
    public delegate void InspectHandler(object props, InspectArgs e);
    /// <summary>
    /// This passes the editor and its instruction, as a raw string, to subscribers.
    /// </summary>
    public delegate void InstructionGUIUpdate(IInstructionGUI gui, string rawInstruction);
}
