namespace solreDor.Instructions.BO
{
    /// <summary>
    /// A document's destination in SharePoint: the web it goes to (EffectiveSPSite), its library and
    /// the local file it is made from.
    /// </summary>
    public class SPDestination : Destination
    {
        public DestinationTypeEnum DestinationType;

        public string LocalFilePath;

        public string EffectiveSPSite;

        public string ParentLibrary;

        public string DocumentLibraryPath;

        /// <summary>
        /// The absolute address of the target.
        /// </summary>
        public string TargetUrl;
    }
}
