using System.Collections.Generic;

namespace solreDor.Instructions.BO
{
    /// <summary>
    /// Where a migrated document went: its address (null until it is migrated) and its state.
    /// </summary>
    public class Destination
    {
        public string DestinationUrl;

        public DestinationStateEnum MigrationState;

        /// <summary>
        /// Why the migration of the document failed.
        /// </summary>
        public string Error;

        /// <summary>
        /// Values for the migrated item; they override the source document's of the same key.
        /// </summary>
        public List<Metadata> MetaData = new List<Metadata>();
    }
}
