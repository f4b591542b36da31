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
        /// <summary>
        /// The migration's names: waiting to be migrated (Pending), migrated (Done), failed (Error).
        /// </summary>
        ToMigrate = Pending,
        Migrated = Done,
        MigrationFailed = Error,
        exception = Error,
    }
}
