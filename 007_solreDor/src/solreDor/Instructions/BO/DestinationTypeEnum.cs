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
    }
}
