namespace solreDor.Instructions.SPServer.Utilities
{
    /// <summary>
    /// The defaults of the metadata updates (ItemMetadataInstruction).
    /// </summary>
    public static class Parameters
    {
        public static bool CommitOnLogLevelChanged = false;

        public static UpdateMethodEnum DefaultUpdateMethod = UpdateMethodEnum.SystemUpdate;

        /// <summary>
        /// Whether a file checked out for the update is checked in after it.
        /// </summary>
        public static bool DefaultUpdateCommit = true;

        /// <summary>
        /// The name of the property a selection term compares with a destination's address.
        /// </summary>
        public const string STORE_MAP_RELATIVE_DESTINATION_URL = "DestinationUrl";
    }
}
