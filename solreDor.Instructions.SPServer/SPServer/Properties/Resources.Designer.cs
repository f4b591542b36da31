namespace solreDor.Instructions.SPServer.Properties
{
    /// <summary>
    /// The strings of Resources.resx (the migration helper's log texts and the page content field).
    /// </summary>
    internal class Resources
    {
        private static global::System.Resources.ResourceManager resourceMan;

        internal static global::System.Resources.ResourceManager ResourceManager
        {
            get
            {
                if (resourceMan == null)
                    resourceMan = new global::System.Resources.ResourceManager("solreDor.Instructions.SPServer.Properties.Resources", typeof(Resources).Assembly);
                return resourceMan;
            }
        }

        internal static string DownloadGenericFilterExtention => ResourceManager.GetString("DownloadGenericFilterExtention");

        internal static string MigrationHelperStartingUploadDocument => ResourceManager.GetString("MigrationHelperStartingUploadDocument");

        internal static string MigrationHelperEndingUploadDocument => ResourceManager.GetString("MigrationHelperEndingUploadDocument");

        internal static string MigrationHelperErrorDocument => ResourceManager.GetString("MigrationHelperErrorDocument");

        /// <summary>
        /// The field that holds a publishing page's content.
        /// </summary>
        internal static string CreteWebPageDocumentType_field_Contet_id => ResourceManager.GetString("CreteWebPageDocumentType_field_Contet_id");
    }
}
