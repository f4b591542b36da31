namespace solreDor.Instructions.SPServer.Properties
{
    /// <summary>
    /// The settings of solreDor.Instructions.SPServer (the host program's .config may set them).
    /// </summary>
    internal sealed class Settings : global::System.Configuration.ApplicationSettingsBase
    {
        private static readonly Settings defaultInstance = (Settings)Synchronized(new Settings());

        public static Settings Default => defaultInstance;

        /// <summary>
        /// Whether the migration uses only the documents already downloaded, fetching none.
        /// </summary>
        [global::System.Configuration.ApplicationScopedSetting]
        [global::System.Configuration.DefaultSettingValue("False")]
        public bool LocalMigrationOnly => (bool)this["LocalMigrationOnly"];
    }
}
