// Stands in for SharePoint Server user profiles (Microsoft.Office.Server.UserProfiles): the farm's
// profile properties (name, core type, length, term set) and user profiles with their values, kept
// when a profile's Commit is called. A farm without a <UserProfiles> element has no profile service.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Taxonomy;

namespace Microsoft.Office.Server.UserProfiles
{
    /// <summary>The farm's profile service: property definitions and profiles.</summary>
    internal sealed class ProfileStore
    {
        internal bool Exists;
        internal readonly List<ProfileSubtypeProperty> Properties = new List<ProfileSubtypeProperty>();
        internal readonly List<KeyValuePair<string, Dictionary<string, List<object>>>> Profiles = new List<KeyValuePair<string, Dictionary<string, List<object>>>>();

        internal bool HasContent => Exists;

        internal ProfileSubtypeProperty Property(string name) => Properties.FirstOrDefault(p => p.Name == name);

        internal void Read(XElement e)
        {
            Exists = true;
            foreach (var p in e.Elements("Property"))
            {
                Properties.Add(new ProfileSubtypeProperty(FarmFile.Attr(p, "Name"), new CoreProperty(FarmFile.Attr(p, "Type", "string"),
                    FarmFile.Bool(p, "IsMultivalued"), FarmFile.Int(p, "MaxCharacters", 3600), FarmFile.Int(p, "Length", FarmFile.Int(p, "MaxCharacters", 3600)), FarmFile.Attr(p, "TermSet"))));
            }
            if (Property(PropertyConstants.AccountName) == null)
            {
                Properties.Insert(0, new ProfileSubtypeProperty(PropertyConstants.AccountName, new CoreProperty("string", false, 400, 400, null)) { Implicit = true });
            }
            foreach (var p in e.Elements("Profile"))
            {
                var values = new Dictionary<string, List<object>>();
                string account = FarmFile.Attr(p, "AccountName");
                values[PropertyConstants.AccountName] = new List<object> { account };
                foreach (var v in p.Elements("Value"))
                {
                    string name = FarmFile.Attr(v, "Name");
                    if (!values.ContainsKey(name)) values[name] = new List<object>();
                    values[name].Add(v.Value);
                }
                Profiles.Add(new KeyValuePair<string, Dictionary<string, List<object>>>(account, values));
            }
        }

        internal XElement Write()
        {
            var e = new XElement("UserProfiles");
            foreach (var p in Properties.Where(p => !p.Implicit))
            {
                var x = new XElement("Property", new XAttribute("Name", p.Name), new XAttribute("Type", p.CoreProperty.Type));
                FarmFile.Set(x, "IsMultivalued", p.CoreProperty.IsMultivalued);
                x.SetAttributeValue("MaxCharacters", p.CoreProperty.MaxCharacters);
                x.SetAttributeValue("Length", p.CoreProperty.Length);
                FarmFile.Set(x, "TermSet", p.CoreProperty.TermSetName);
                e.Add(x);
            }
            foreach (var p in Profiles)
            {
                e.Add(new XElement("Profile", new XAttribute("AccountName", p.Key),
                    p.Value.Where(v => v.Key != PropertyConstants.AccountName).SelectMany(v => v.Value.Where(o => o != null)
                        .Select(o => new XElement("Value", new XAttribute("Name", v.Key), SPListItemText(o))))));
            }
            return e;
        }

        private static string SPListItemText(object value) => value is DateTime d ? d.ToString("s", System.Globalization.CultureInfo.InvariantCulture) : Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture);
    }

    public class UserProfileManager : IEnumerable
    {
        private readonly ProfileStore store;

        /// <summary>The profile service of the context's farm; throws when the farm has none.</summary>
        public UserProfileManager(SPServiceContext serviceContext)
        {
            store = SPFarm.Local.Profiles;
            if (!store.Exists)
            {
                throw new InvalidOperationException("No User Profile Application available to service the request.");
            }
        }

        private KeyValuePair<string, Dictionary<string, List<object>>> Find(string accountName) =>
            store.Profiles.FirstOrDefault(p => string.Equals(p.Key, accountName, StringComparison.OrdinalIgnoreCase));

        public bool UserExists(string accountName) => Find(accountName).Key != null;

        /// <summary>The profile of that account; throws when there is none.</summary>
        public UserProfile GetUserProfile(string accountName)
        {
            var profile = Find(accountName);
            if (profile.Key == null)
            {
                throw new ArgumentException("A user with the account name " + accountName + " could not be found.");
            }
            return new UserProfile(store, profile.Value);
        }

        public IEnumerator GetEnumerator() => store.Profiles.ToArray().Select(p => new UserProfile(store, p.Value)).GetEnumerator();
    }

    public class UserProfile
    {
        private readonly ProfileStore store;
        private readonly Dictionary<string, List<object>> values;

        internal UserProfile(ProfileStore store, Dictionary<string, List<object>> values)
        {
            this.store = store;
            this.values = values;
        }

        /// <summary>The values of a property the profile service defines.</summary>
        public UserProfileValueCollection this[string propertyName]
        {
            get
            {
                var property = store.Property(propertyName) ?? throw new ArgumentException("Property Not Defined: " + propertyName);
                if (!values.ContainsKey(property.Name)) values[property.Name] = new List<object>();
                return new UserProfileValueCollection(values[property.Name]);
            }
        }

        public ProfileSubtype Subtype => new ProfileSubtype(store);

        public ProfileSubtypePropertyManager Properties => new ProfileSubtypePropertyManager(store.Properties.ToArray());

        /// <summary>Keeps the profile's changes (writes the farm file).</summary>
        public void Commit() => FarmFile.Commit();
    }

    public class ProfileSubtype
    {
        private readonly ProfileStore store;

        internal ProfileSubtype(ProfileStore store) { this.store = store; }

        public ProfileSubtypePropertyManager Properties => new ProfileSubtypePropertyManager(store.Properties.ToArray());
    }

    public class ProfileSubtypePropertyManager : IEnumerable<ProfileSubtypeProperty>
    {
        private readonly ProfileSubtypeProperty[] properties;

        internal ProfileSubtypePropertyManager(ProfileSubtypeProperty[] properties) { this.properties = properties; }

        public IEnumerator<ProfileSubtypeProperty> GetEnumerator() => ((IEnumerable<ProfileSubtypeProperty>)properties).GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class ProfileSubtypeProperty
    {
        private readonly string name;
        private readonly CoreProperty core;
        internal bool Implicit;

        internal ProfileSubtypeProperty(string name, CoreProperty core)
        {
            this.name = name;
            this.core = core;
        }

        public string Name => name;

        public CoreProperty CoreProperty => core;
    }

    public class CoreProperty
    {
        private readonly string type;
        private readonly bool multivalued;
        private readonly int maxCharacters;
        private readonly int length;
        internal readonly string TermSetName;

        internal CoreProperty(string type, bool multivalued, int maxCharacters, int length, string termSet)
        {
            this.type = type;
            this.multivalued = multivalued;
            this.maxCharacters = maxCharacters;
            this.length = length;
            TermSetName = termSet;
        }

        public string Type => type;

        public bool IsMultivalued => multivalued;

        public int MaxCharacters => maxCharacters;

        public int Length => length;

        /// <summary>The term set (named by id or name in the farm file) whose terms the property holds; null when it has none.</summary>
        public TermSet TermSet
        {
            get
            {
                if (string.IsNullOrEmpty(TermSetName)) return null;
                Guid id;
                var sets = SPFarm.Local.TermStoreList.SelectMany(s => s.GroupList).SelectMany(g => g.Sets);
                return Guid.TryParse(TermSetName, out id) ? sets.FirstOrDefault(s => s.Id == id) : sets.FirstOrDefault(s => s.Name == TermSetName);
            }
        }
    }

    public class ProfileValueCollectionBase : IEnumerable
    {
        internal readonly List<object> Values;

        internal ProfileValueCollectionBase(List<object> values) { Values = values; }

        public void Clear() => Values.Clear();

        public int Add(object value)
        {
            Values.Add(value);
            return Values.Count - 1;
        }

        public IEnumerator GetEnumerator() => Values.ToArray().GetEnumerator();
    }

    public class UserProfileValueCollection : ProfileValueCollectionBase
    {
        internal UserProfileValueCollection(List<object> values) : base(values) { }

        /// <summary>The (first) value; null when there is none. Setting it replaces all values.</summary>
        public object Value
        {
            get => Values.Count == 0 ? null : Values[0];
            set
            {
                Values.Clear();
                if (value != null) Values.Add(value);
            }
        }

        public void Remove(object value)
        {
            int i = Values.FindIndex(v => Equals(v, value) || string.Equals(Convert.ToString(v), Convert.ToString(value)));
            if (i >= 0) Values.RemoveAt(i);
        }
    }

    public static class PropertyConstants
    {
        public const string AccountName = "AccountName";
    }
}
