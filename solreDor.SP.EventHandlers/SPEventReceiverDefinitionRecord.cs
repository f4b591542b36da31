/*
 * Holds the settings of a SharePoint event receiver definition as a plain record that
 * XmlSerializer can write and read back. The Synchronization enum travels through XML as its name,
 * via a string wrapper.
 */
using System;
using System.Collections;
using System.Xml.Serialization;
using Microsoft.SharePoint;
using solreDor.Instructions;

namespace solreDor.SP.EventHandlers
{
	[Serializable]
	public class SPEventReceiverDefinitionRecord
	{
        private SPEventReceiverDefinition def;

		/// <summary>
		/// Each new record starts with Add as its action.
		/// </summary>
		public EnumProp<EventAction> Action = new EnumProp<EventAction>(EventAction.Add);
		// Properties
        public string Assembly { get; set; }

        public string Class { get; set; }

        public Guid ContextCollectionId { get; set; }

        public Guid ContextEventType { get; set; }

		public Guid ContextId { get; set; }

        public int ContextItemId { get; set; }

        public string ContextItemUrl { get; set; }

        public Guid ContextObjectId { get; set; }
		
        public Guid ContextType { get; set; }

        public int Credential { get; set; }

        public string Data { get; set; }

        public string Filter { get; set; }

		public Guid HostId { get; set; }

		public SPEventHostType HostType { get; set; }

        public Guid Id { get; set; }

        public string Name { get; set; }

        public Guid ParentHostId { get; set; }

        public SPEventHostType ParentHostType { get; set; }

        public int SequenceNumber { get; set; }

        public Guid SiteId { get; set; }

        /// <summary>
        /// Kept out of XML so that only the string wrapper below writes this value.
        /// </summary>
        [XmlIgnore]
        public SPEventReceiverSynchronization Synchronization { get; set; }

        [XmlElement("Synchronization")]
        public string SynchronizationWrap
        {
            get 
            {
                return Synchronization.ToString(); 
            }
            // Enum.Parse here is case-sensitive and throws on null or an unknown name, so the XML
            // must hold a member name or number.
            set { Synchronization = (SPEventReceiverSynchronization)Enum.Parse(typeof(SPEventReceiverSynchronization), value); }
        }

        public string Type { get; set; }
		
        /// <summary>
        /// Being private, this is skipped by XmlSerializer.
        /// </summary>
        private Hashtable UpgradedPersistedProperties { get; set; }

        public Guid WebId { get; set; }



		public SPEventReceiverDefinitionRecord()
		{
		}

		public SPEventReceiverDefinitionRecord(SPEventReceiverDefinition def)
		{
            // Only the reference is kept; no property is filled from it.
            this.def = def;
        }

	}
}
