namespace RentaDex.SharePoint.WPEditor.Helpers
{
    /// <summary>
    /// Options for exporting web parts as a feature package.
    /// </summary>
    public partial class ModuleFeatureHelperSettings
    {
        ///<summary>
        /// True if only the Elements file is required
        ///</summary>
        public bool ElementsFileOnly { get; set; }
        /// <summary>
        /// True if replacing urls with a generic token
        /// </summary>
        public bool UseSiteTokens { get; set; }
        /// <summary>
        /// True if including generated IDs
        /// </summary>
        public bool ExportWebPartIDs { get; set; }
        /// <summary>
        /// Feature ID
        /// </summary>
        public System.Guid FeatureID { get; set; }
        /// <summary>
        /// The user friendly named for the Feature
        /// </summary>
        public string FeatureTitle { get; set; }
        /// <summary>
        /// The destination folder
        /// </summary>
        public string ExportFolder { get; set; }
    }
}
