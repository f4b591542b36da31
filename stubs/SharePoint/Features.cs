// Stands in for SharePoint (Microsoft.SharePoint): features and their definitions, event receiver
// registrations of lists, the item event receiver base class and the service context of a site.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Microsoft.SharePoint.Administration;

namespace Microsoft.SharePoint
{
    public class SPFeature
    {
        internal SPFeature() { }
    }

    /// <summary>The features activated on a site or web.</summary>
    public class SPFeatureCollection
    {
        private readonly HashSet<Guid> active;

        internal SPFeatureCollection(HashSet<Guid> active) { this.active = active; }

        /// <summary>Activates an installed feature; throws when it is not installed, or already active and not forced (a forced one is activated again).</summary>
        public SPFeature Add(Guid featureId, bool force)
        {
            if (SPFarm.Local.FeatureDefs.All(d => d.Id != featureId))
            {
                throw new InvalidOperationException("Feature with Id '" + featureId + "' is not installed in this farm, and cannot be added to this scope.");
            }
            lock (FarmFile.Sync)
            {
                if (!active.Add(featureId) && !force) throw new InvalidOperationException("Feature '" + featureId + "' is already activated at this scope.");
            }
            FarmFile.Commit();
            return new SPFeature();
        }

        /// <summary>Deactivates a feature; throws when it is not active.</summary>
        public void Remove(Guid featureId)
        {
            lock (FarmFile.Sync)
            {
                if (!active.Remove(featureId)) throw new ArgumentException("Feature '" + featureId + "' is not activated at this scope.");
            }
            FarmFile.Commit();
        }
    }

    public class SPFeatureDefinition
    {
        private readonly Guid id;
        private readonly string displayName;
        internal readonly string Scope;

        internal SPFeatureDefinition(Guid id, string displayName, string scope)
        {
            this.id = id;
            this.displayName = displayName;
            Scope = scope;
        }

        public Guid Id => id;

        public string DisplayName => displayName;
    }

    public class SPFeatureDefinitionCollection : IEnumerable<SPFeatureDefinition>
    {
        private readonly SPFeatureDefinition[] definitions;

        internal SPFeatureDefinitionCollection(IEnumerable<SPFeatureDefinition> definitions) { this.definitions = definitions.ToArray(); }

        public IEnumerator<SPFeatureDefinition> GetEnumerator() => ((IEnumerable<SPFeatureDefinition>)definitions).GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>The event receivers registered on a list.</summary>
    public class SPEventReceiverDefinitionCollection : IEnumerable
    {
        private readonly SPList list;

        internal SPEventReceiverDefinitionCollection(SPList list) { this.list = list; }

        /// <summary>A new registration, kept once its Update is called.</summary>
        public SPEventReceiverDefinition Add() => new SPEventReceiverDefinition(list, Guid.NewGuid());

        public void Add(SPEventReceiverType type, string assembly, string className)
        {
            var definition = Add();
            definition.Type = type;
            definition.Assembly = assembly;
            definition.Class = className;
            definition.Update();
        }

        public int Count => list.Receivers.Count;

        public SPEventReceiverDefinition this[int index] => list.Receivers[index];

        public SPEventReceiverDefinition this[Guid id] => list.Receivers.FirstOrDefault(r => r.Id == id) ?? throw new ArgumentException("Event receiver " + id + " does not exist.");

        public bool EventReceiverDefinitionExist(Guid id) => list.Receivers.Any(r => r.Id == id);

        public IEnumerator GetEnumerator() => list.Receivers.ToArray().GetEnumerator();
    }

    public class SPEventReceiverDefinition
    {
        private readonly SPList list;
        private readonly Guid id;

        internal SPEventReceiverDefinition(SPList list, Guid id)
        {
            this.list = list;
            this.id = id;
        }

        public string Name { get; set; }

        public SPEventReceiverSynchronization Synchronization { get; set; }

        public SPEventReceiverType Type { get; set; }

        public int SequenceNumber { get; set; }

        public string Assembly { get; set; }

        public string Class { get; set; }

        public string Data { get; set; }

        public Guid Id => id;

        /// <summary>Saves the registration; the assembly and class must be given.</summary>
        public void Update()
        {
            if (string.IsNullOrEmpty(Assembly) || string.IsNullOrEmpty(Class))
            {
                throw new ArgumentException("An event receiver needs an assembly and a class.");
            }
            lock (FarmFile.Sync)
            {
                if (!list.Receivers.Contains(this)) list.Receivers.Add(this);
            }
            FarmFile.Commit();
        }

        public void Delete()
        {
            lock (FarmFile.Sync) list.Receivers.Remove(this);
            FarmFile.Commit();
        }

        internal static SPEventReceiverDefinition Read(XElement e, SPList list)
        {
            return new SPEventReceiverDefinition(list, FarmFile.Id(e))
            {
                Name = FarmFile.Attr(e, "Name"),
                Type = (SPEventReceiverType)Enum.Parse(typeof(SPEventReceiverType), FarmFile.Attr(e, "Type")),
                Synchronization = (SPEventReceiverSynchronization)Enum.Parse(typeof(SPEventReceiverSynchronization), FarmFile.Attr(e, "Synchronization", "Default")),
                SequenceNumber = FarmFile.Int(e, "SequenceNumber", 10000),
                Assembly = FarmFile.Attr(e, "Assembly"),
                Class = FarmFile.Attr(e, "Class"),
                Data = FarmFile.Attr(e, "Data")
            };
        }

        internal XElement Write()
        {
            var e = new XElement("EventReceiver", new XAttribute("Id", id), new XAttribute("Type", Type.ToString()));
            FarmFile.Set(e, "Name", Name);
            if (Synchronization != SPEventReceiverSynchronization.Default) e.SetAttributeValue("Synchronization", Synchronization.ToString());
            e.SetAttributeValue("SequenceNumber", SequenceNumber);
            FarmFile.Set(e, "Assembly", Assembly);
            FarmFile.Set(e, "Class", Class);
            FarmFile.Set(e, "Data", Data);
            return e;
        }
    }

    /// <summary>The base of item event receivers; a registration names a class deriving from it.</summary>
    public class SPItemEventReceiver
    {
        public SPItemEventReceiver() { }
    }

    /// <summary>The service context of a site, through which its user profiles are reached.</summary>
    public sealed class SPServiceContext
    {
        internal readonly SPSite Site;

        private SPServiceContext(SPSite site) { Site = site; }

        public static SPServiceContext GetContext(SPSite site) => new SPServiceContext(site);
    }
}
