// Stands in for SharePoint (Microsoft.SharePoint): users, groups, role definitions and role
// assignments of the in-memory farm, and the effective permissions of a user on a web, list or item
// (from the nearest object with its own role assignments).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace Microsoft.SharePoint
{
    public abstract class SPSecurableObject
    {
        /// <summary>Role assignments: a member (login name or group name) and the names of its role definitions.</summary>
        internal readonly List<KeyValuePair<string, string[]>> Assignments = new List<KeyValuePair<string, string[]>>();
        internal bool Unique;

        internal SPSecurableObject() { }

        internal abstract SPSecurableObject SecurableParent { get; }

        internal abstract SPSite SecuritySite { get; }

        public bool HasUniqueRoleAssignments => Unique || SecurableParent == null;

        public SPPermissionInfo GetUserEffectivePermissionInfo(string userName)
        {
            var source = this;
            while (!source.HasUniqueRoleAssignments) source = source.SecurableParent;
            var site = SecuritySite.Impl;
            var user = site.Users.FirstOrDefault(u => Urls.Same(u.LoginName, userName));
            var assignments = new List<SPRoleAssignment>();
            var mask = SPBasePermissions.EmptyMask;
            foreach (var a in source.Assignments)
            {
                var group = site.FindGroup(a.Key);
                bool member = Urls.Same(a.Key, userName) || (group != null && group.Members.Any(m => Urls.Same(m, userName)));
                if (!member) continue;
                var roles = a.Value.Select(r => site.RoleDefinitions.FirstOrDefault(d => Urls.Same(d.Name, r))).Where(d => d != null).ToList();
                assignments.Add(new SPRoleAssignment(roles));
                roles.ForEach(r => mask |= r.Permissions);
            }
            if (user != null && user.IsSiteAdmin)
            {
                mask = SPBasePermissions.FullMask;
            }
            return new SPPermissionInfo(assignments, mask);
        }

        internal void ReadSecurity(XElement e, bool always)
        {
            foreach (var r in e.Elements("RoleAssignment"))
            {
                Assignments.Add(new KeyValuePair<string, string[]>(FarmFile.Attr(r, "Member"),
                    FarmFile.Attr(r, "Roles", string.Empty).Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries)));
            }
            Unique = always || Assignments.Count > 0 || FarmFile.Bool(e, "UniqueRoleAssignments");
        }

        internal void WriteSecurity(XElement e, bool always)
        {
            if (Unique && !always && Assignments.Count == 0) e.SetAttributeValue("UniqueRoleAssignments", "true");
            foreach (var a in Assignments)
            {
                e.Add(new XElement("RoleAssignment", new XAttribute("Member", a.Key), new XAttribute("Roles", string.Join(";", a.Value))));
            }
        }
    }

    public class SPPermissionInfo
    {
        private readonly IList<SPRoleAssignment> roleAssignments;
        private readonly SPBasePermissions effective;

        internal SPPermissionInfo(IList<SPRoleAssignment> roleAssignments, SPBasePermissions effective)
        {
            this.roleAssignments = roleAssignments;
            this.effective = effective;
        }

        public IList<SPRoleAssignment> RoleAssignments => roleAssignments;

        public SPBasePermissions EffectivePermissions => effective;
    }

    public class SPRoleAssignment
    {
        private readonly SPRoleDefinitionBindingCollection bindings;

        internal SPRoleAssignment(IEnumerable<SPRoleDefinition> roles) { bindings = new SPRoleDefinitionBindingCollection(roles.ToArray()); }

        public SPRoleDefinitionBindingCollection RoleDefinitionBindings => bindings;
    }

    public class SPRoleDefinitionBindingCollection : IEnumerable
    {
        private readonly SPRoleDefinition[] roles;

        internal SPRoleDefinitionBindingCollection(SPRoleDefinition[] roles) { this.roles = roles; }

        public IEnumerator GetEnumerator() => roles.GetEnumerator();
    }

    public class SPRoleDefinition
    {
        private readonly string name;
        internal readonly SPBasePermissions Permissions;
        internal bool Custom;

        internal SPRoleDefinition(string name, SPBasePermissions permissions)
        {
            this.name = name;
            Permissions = permissions;
        }

        public string Name => name;

        /// <summary>The permissions of the standard permission levels every site collection starts with.</summary>
        internal static SPBasePermissions Standard(string name)
        {
            const SPBasePermissions read = SPBasePermissions.ViewListItems | SPBasePermissions.OpenItems | SPBasePermissions.ViewVersions
                | SPBasePermissions.ViewFormPages | SPBasePermissions.Open | SPBasePermissions.ViewPages | SPBasePermissions.BrowseUserInfo
                | SPBasePermissions.UseClientIntegration | SPBasePermissions.UseRemoteAPIs | SPBasePermissions.CreateAlerts;
            const SPBasePermissions contribute = read | SPBasePermissions.AddListItems | SPBasePermissions.EditListItems
                | SPBasePermissions.DeleteListItems | SPBasePermissions.DeleteVersions | SPBasePermissions.ManagePersonalViews
                | SPBasePermissions.AddDelPrivateWebParts | SPBasePermissions.UpdatePersonalWebParts | SPBasePermissions.BrowseDirectories
                | SPBasePermissions.EditMyUserInfo;
            switch (name)
            {
                case "Full Control": return SPBasePermissions.FullMask;
                case "Design": return contribute | SPBasePermissions.ApproveItems | SPBasePermissions.CancelCheckout | SPBasePermissions.ManageLists
                        | SPBasePermissions.AddAndCustomizePages | SPBasePermissions.ApplyThemeAndBorder | SPBasePermissions.ApplyStyleSheets;
                case "Contribute": return contribute;
                case "Read": return read;
                default: return SPBasePermissions.Open | SPBasePermissions.BrowseUserInfo | SPBasePermissions.UseClientIntegration;
            }
        }
    }

    public class SPUser
    {
        private readonly int id;
        private readonly string loginName;
        private readonly string name;
        private readonly bool isSiteAdmin;

        internal SPUser(int id, string loginName, string name, bool isSiteAdmin)
        {
            this.id = id;
            this.loginName = loginName;
            this.name = name;
            this.isSiteAdmin = isSiteAdmin;
        }

        public string LoginName => loginName;

        public string Name => name;

        public int ID => id;

        public bool IsSiteAdmin => isSiteAdmin;
    }

    public class SPUserCollection : IEnumerable
    {
        private readonly SPUser[] users;

        internal SPUserCollection(IEnumerable<SPUser> users) { this.users = users.ToArray(); }

        public IEnumerator GetEnumerator() => users.GetEnumerator();
    }

    public class SPGroup
    {
        private readonly SPSite site;
        private readonly int id;
        private readonly string name;
        internal readonly List<string> Members = new List<string>();

        internal SPGroup(SPSite site, int id, string name)
        {
            this.site = site;
            this.id = id;
            this.name = name;
        }

        internal int ID => id;

        public string Name => name;

        public string LoginName => name;

        public SPUserCollection Users => new SPUserCollection(Members.Select(m => site.EnsureUser(m, false)));
    }

    public class SPGroupCollection : IEnumerable
    {
        private readonly SPGroup[] groups;

        internal SPGroupCollection(IEnumerable<SPGroup> groups) { this.groups = groups.ToArray(); }

        public IEnumerator GetEnumerator() => groups.GetEnumerator();
    }
}
