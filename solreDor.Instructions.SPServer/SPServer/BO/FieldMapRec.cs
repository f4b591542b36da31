/*
 * Pairs a source field name with a destination field name for XML serialization. TargetField reads
 * and writes the same backing value as DestField but is skipped by XmlSerializer, so the
 * destination appears only once in the XML.
 */
namespace solreDor.Instructions.SPServer.BO
{
    using System;
    using System.Xml.Serialization;

    [Serializable]
    public class FieldMapRec
    {
        private string _DestField;
        private string _SourceField;

        /// <summary>
        /// XmlSerializer needs this parameterless constructor. Both names stay null until they are
        /// set.
        /// </summary>
        public FieldMapRec()
        {
        }

        public FieldMapRec(string source, string dest)
        {
            this._SourceField = source;
            this._DestField = dest;
        }

        public string DestField
        {
            get => 
                this._DestField;
            set => 
                this._DestField = value;
        }

        /// <summary>
        /// Another name of DestField.
        /// </summary>
        [XmlIgnore]
        public string TargetField
        {
            get => this.DestField;
            set => this.DestField = value;
        }

        public string SourceField
        {
            get => 
                this._SourceField;
            set => 
                this._SourceField = value;
        }

        /// <summary>
        /// A null source name becomes an empty string, so the result is never null.
        /// </summary>
        public override string ToString() => 
            (this.SourceField ?? string.Empty);
    }
}
