/*
 * Applies a configured set of event receiver additions and deletions to the SharePoint list behind
 * each object URL. Run walks ObjectUrls in order and hands each URL to ProcessObjectUrl inside its
 * own try block, so an exception on one URL is passed to LogError and the next URL still runs.
 * ProcessObjectUrl resolves the URL to its list and then applies every record in Receivers in list
 * order. Deletions are matched through ItemReceiverHelper.FindEventReceiver. The same Receivers
 * list is reused for every URL, and its records are rewritten while being processed.
 */
namespace solreDor.SP.EventHandlers
{
    using Microsoft.SharePoint;
    using Microsoft.SharePoint.Administration;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Reflection;
    using solreDor.Instructions;
    using solreDor.Instructions.DTO;

    public class EventReceiversInstruction : AbstractInstruction
    {
        private List<SPEventReceiverDefinitionRecord> receivers = new List<SPEventReceiverDefinitionRecord>();
        /// <summary>
        /// Created on first read by the ObjectUrls getter, so callers such as GetSamples can Add to
        /// it without assigning a list first.
        /// </summary>
        private List<string> objectUrls;

        public EventReceiversInstruction()
        {
        }

        private void ProcessObjectUrl(string objectUrl)
        {
            using (SPSite site = new SPSite(objectUrl))
            {
                // OpenWeb with no arguments opens the web that the URL given to the SPSite
                // constructor falls in; both objects are disposed when the URL is done.
                using (SPWeb web = site.OpenWeb())
                {
                    SPFolder folder = web.GetFolder(objectUrl);
                    // The URL must point at a list or a folder inside one; the folder's
                    // ParentListId picks the list whose receivers are changed.
                    SPList list = web.Lists[folder.ParentListId];
                    foreach (SPEventReceiverDefinitionRecord record in this.Receivers)
                    {
                        string className = record.Class;
                        // A record Class of the form "Type, Assembly" is split at the first comma,
                        // e.g. "A.B, Lib, Version=1" gives Class "A.B" and Assembly "Lib,
                        // Version=1"; the record itself is overwritten, so later URLs see the
                        // already split values. A record without a Class (a delete by id or type) keeps it.
                        if (className != null && className.Contains(","))
                        {
                            string[] parts = className.Split(new char[] { ',' });
                            record.Class = parts[0].Trim();
                            record.Assembly = className.Substring(record.Class.Length).TrimStart(new char[] { ',' }).Trim();
                        }
                        // Parsed before the action is checked, so even a delete needs a valid,
                        // case-matching SPEventReceiverType name; a null or unknown Type throws
                        // and ends processing of the remaining records for this URL only.
                        SPEventReceiverType type = (SPEventReceiverType) Enum.Parse(typeof(SPEventReceiverType), record.Type);
                        // Records whose action is neither Add nor Delete are skipped silently once
                        // their type has parsed.
                        if (record.Action == EventAction.Add)
                        {
                            // The new definition is only stored by the Update call below; nothing
                            // checks for an existing match, so running the instruction twice adds
                            // the receiver twice.
                            SPEventReceiverDefinition eventReceiver = list.EventReceivers.Add();
                            eventReceiver.Name = record.Name;
                            eventReceiver.Synchronization = record.Synchronization;
                            eventReceiver.Type = type;
                            eventReceiver.SequenceNumber = record.SequenceNumber;
                            eventReceiver.Assembly = record.Assembly;
                            eventReceiver.Class = record.Class;
                            eventReceiver.Data = record.Data;
                            eventReceiver.Update();
                            this.Trace(string.Format("Event receiver added: {0}", record.Name));
                        }
                        else if (record.Action == EventAction.Delete)
                        {
                            // An empty or unknown Id makes the lookup fall back to matching by
                            // name, type, class and assembly.
                            SPEventReceiverDefinition existing = ItemReceiverHelper.FindEventReceiver(record.Id, list.EventReceivers, record.Name, record.Class, record.Assembly, type);
                            if (existing != null)
                            {
                                // Only the first match is deleted, so a record removes at most one
                                // receiver per list.
                                existing.Delete();
                                this.Trace(string.Format("Event receiver deleted: {0} ({1})", existing.Name, existing.Id));
                            }
                            else
                            {
                                // When nothing matches, nothing is deleted and the record's own
                                // name (empty if null) and id are traced.
                                this.Trace(string.Format("Event receiver deleted: {0} ({1})", record.Name ?? string.Empty, record.Id));
                            }
                        }
                    }
                }
            }
        }

        public override void Run()
        {
            foreach (string objectUrl in this.ObjectUrls)
            {
                try
                {
                    this.Log(string.Format("Processing {0}", objectUrl));
                    this.ProcessObjectUrl(objectUrl);
                }
                catch (Exception exception)
                {
                    this.LogError(exception);
                }
                // Logged whether or not the URL failed.
                this.Log(string.Format("Finished {0}", objectUrl));
            }
        }

        public override List<AbstractInstruction> GetSamples()
        {
            // A single example instruction; splitting "aaa,bbb" gives the two tags aaa and bbb.
            EventReceiversInstruction sample = new EventReceiversInstruction { Tags = "aaa,bbb".Split(new char[] { ',' }) };
            sample.InstanceId = "groupname/projectname/instancename";
            sample.ObjectUrls.Add("http://portal.example/sites/site/Lists/List");
            return new AbstractInstruction[] { sample }.ToList();
        }

        public List<SPEventReceiverDefinitionRecord> Receivers
        {
            get
            {
                return this.receivers;
            }
            set
            {
                this.receivers = value;
            }
        }

        public List<string> ObjectUrls
        {
            get
            {
                if (this.objectUrls == null)
                {
                    this.objectUrls = new List<string>();
                }
                return this.objectUrls;
            }
            set
            {
                this.objectUrls = value;
            }
        }
    }
}
