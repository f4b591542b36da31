namespace solreDor.Instructions.BO
{
    /// <summary>
    /// An unset value defaults to Done, the first member, not Pending.
    /// </summary>
    public enum DestinationStateEnum
    {
        Done,
        Pending,
        Error,
    }
}
