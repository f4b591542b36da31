namespace solreDor.SP.EventHandlers
{
    /// <summary>
    /// What an SPEventReceiverDefinitionRecord does with its receiver.
    /// </summary>
    public enum EventAction
    {
        Add,
        Delete
    }
}
