using System.Collections.Generic;
using System.Xml.Serialization;

namespace solreDor.Instructions.BO
{
    /// <summary>
    /// One row of a migration map (an envelope file): a downloaded document and its destinations.
    /// </summary>
    public class DocEnvelope
    {
        public DownloadDocument Source;

        public List<SPDestination> Destinations = new List<SPDestination>();

        public int MigrationLevel;

        public List<string> AttachedFiles = new List<string>();

        /// <summary>
        /// The source document's address, by which maps are merged.
        /// </summary>
        [XmlIgnore]
        public string SourceUrl
        {
            get { return Source == null ? null : Source.SourceUrl; }
        }
    }
}
