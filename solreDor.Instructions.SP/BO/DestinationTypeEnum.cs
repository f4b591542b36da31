namespace solreDor.Instructions.BO
{
    public enum DestinationTypeEnum
    {
        /// <summary>
        /// Primary is the default for an unset destination type.
        /// </summary>
        Primary,
        Shortcut,
        Copy,
        /// <summary>
        /// The destination a migration strategy proposes for a document: its primary one.
        /// </summary>
        ProposedDestinationFile = Primary,
    }
}
