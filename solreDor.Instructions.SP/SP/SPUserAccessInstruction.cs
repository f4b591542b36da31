/*
 * Reports how SharePoint accounts reach a site's content and which groups they belong to, and
 * passes the resulting DataTable to Completed. Run opens the site and web at SharePointUrl,
 * resolves that URL to an object and branches on Action. The two permission branches walk that
 * object through the InspectSecurable overloads, which add a row to the shared dt field wherever
 * an account holds effective rights. The membership branch merges group rows collected per
 * account. ListAllUsers first replaces AccountNames with every web user and also writes a template
 * report file; the last branch lists web users in its own table.
 */
using System.Collections.Generic;
using System.Drawing.Design;
using System.Linq;
using Microsoft.SharePoint;
using System.Data;
using System.ComponentModel;
using solreDor.Instructions.DTO;

using System.Web.Security;
using System;
using System.IO;

using System.Xml;
using solreDor.Instructions.SP.Templates;
using solreDor.Instructions;

namespace solreDor.Instructions.SP
{
    /// <summary>
    /// Identifies for each Site those AD Members which have direct access to a Site and might not adhere to the provided RBS structure
    /// </summary>
    public partial class SPUserAccessInstruction : AbstractInstruction
    {
        /// <summary>
        /// Selects the branch Run takes; ListAllUsers, CalculatePermissions and ListMembership are
        /// tested by name, and any other value falls to the final branch that lists web users.
        /// </summary>
        public enum UserAccessAction { ListAllUsers, CalculatePermissions, ListMembership, SecuritySnapshot }

        /// <summary>
        /// Only the ListAllUsers branch uses this; if it is empty by then, a fresh random folder
        /// replaces it before the report is written.
        /// </summary>
        public string ReportFolder;
        /// <summary>
        /// Accounts inspected by CalculatePermissions and ListMembership; ListAllUsers overwrites
        /// this array with the login names of the web's users.
        /// </summary>
        public string[] AccountNames;
        public string SharePointUrl;

        public EnumProp<UserAccessAction> Action;

        /// <summary>
        /// Shared result table: Run must build it before the five-argument InspectSecurable adds
        /// rows, since that method writes to it directly, and Run reports it at the end only when
        /// it is not null.
        /// </summary>
        DataTable dt;

        public SPUserAccessInstruction()
        {
            // Constructor 
            ReportFolder = Instruction.GenerateRandomFolder();
            AccountNames = new string[] { @"" };
            SharePointUrl = "";
            // CalculatePermissions is the default action.
            Action = new EnumProp<UserAccessAction>(UserAccessAction.CalculatePermissions);
        }

        public override List<AbstractInstruction> GetSamples()
        {
            SPUserAccessInstruction sample = new SPUserAccessInstruction();
            sample.Tags = new string[] { @"test" };
            sample.InstanceId = @"1e15bb58-f40a-40fe-9538-0e4c1d310b40";
            return new AbstractInstruction[]{
                sample
            }.ToList();
        }
        /// <summary>
        /// Lists users for the final branch of Run: the Sharepoint helper supplies them when the
        /// web uses the Active Directory membership provider, otherwise the site collection's users
        /// are taken. Each row holds login, display name and ID; the loop stops early when
        /// StopProcessing reports a stop, and this table goes to Completed directly rather than
        /// through dt.
        /// </summary>
        private void InspectWeb(SPWeb web)
        {
            SPUserCollection users = null;
            if (Sharepoint.IsUsingActiveDirectoryMembershipProvider(web))
                users = Sharepoint.GetUsers(web);
            else
            {
                users = web.SiteUsers;
            }
            DataTable table = Sharepoint.BuildDataTable(this, "AccountName,DisplayName,Id,PermissionLevel,Site".Split(','));
            foreach (SPUser user in users)
            {
                if (StopProcessing()) break;
                table.Rows.Add(user.LoginName,
                    user.Name, user.ID.ToString()
                    );
            }
            Sharepoint.Normalize(table);
            Completed(this, table);
        }
        /// <summary>
        /// Adds one row for an account on a single securable. Role names from every role assignment
        /// are joined with commas, e.g. bindings Read and Contribute give "Read,Contribute," and
        /// the trailing comma is trimmed. A row is written only when the effective mask is not
        /// EmptyMask, so objects the account cannot reach leave no row; values follow dt's column
        /// order Site, PermissionLevel, Type, Permissions, Id, AccountName.
        /// </summary>
        private void InspectSecurable(SPSecurableObject securable, string url, string type, string id, string UserName)
        {
            SPPermissionInfo info = securable.GetUserEffectivePermissionInfo(UserName);
            string roleNames = "";
            if (info.RoleAssignments != null)
                if (info.RoleAssignments.Count > 0)
                    info.RoleAssignments.ToList().ForEach(p =>
                        roleNames += p.RoleDefinitionBindings.Cast<SPRoleDefinition>().Aggregate("", (c, d) => c + d.Name + ",")
                        );
            if (info.EffectivePermissions != SPBasePermissions.EmptyMask)
                dt.Rows.Add(url,
                    roleNames.TrimEnd(",".ToCharArray()),
                    type,
                    info.EffectivePermissions.ToString(),
                    id, UserName);
        }
        /// <summary>
        /// Walks a securable tree by its runtime type, calling the five-argument overload for each
        /// web, list and item reached. A null node or a stop request ends the walk at that node.
        /// Files, and items in lists that are not libraries, are reported only when they have
        /// unique role assignments, while webs, lists and the list items of folders are reported
        /// regardless of inheritance.
        /// </summary>
        private void InspectSecurable(object securable, string AccountName)
        {
            if (securable == null) return;
            if (StopProcessing()) return;
            if (securable is SPFolder)
            {
                SPFolder folder = securable as SPFolder;
                // A folder with an identifier is walked through its own list item, then its files
                // that have unique role assignments, then its subfolders that have a list item.
                if (folder.UniqueId != Guid.Empty)
                {
                    InspectSecurable(folder.Item, AccountName);
                    foreach (SPFile file in folder.Files)
                    {
                        if (StopProcessing()) break;
                        if (file.Item.HasUniqueRoleAssignments)
                            InspectSecurable(file.Item, AccountName);
                    }
                    foreach (SPFolder subfolder in folder.SubFolders)
                    {
                        if (subfolder.Item != null)
                            InspectSecurable(subfolder.Item, AccountName);
                    }
                }
                else
                {
                    // A folder without an identifier is followed only when it is its web's root
                    // folder, and then the whole web goes to the web branch.
                    if (folder.Url.Equals(folder.ParentWeb.RootFolder.Url))
                    {
                        InspectSecurable(folder.ParentWeb, AccountName);
                    }
                }
            }
            else if (securable is SPWeb)
            {
                SPWeb web = securable as SPWeb;
                Debug("Inspecting Web {0}", web.Url);
                InspectSecurable(web, web.Url, @"Web", web.ID.ToString(), AccountName);
                foreach (SPList list in web.Lists)
                    InspectSecurable(list, AccountName);
            }
            else if (securable is SPListItem)
            {
                SPListItem item = securable as SPListItem;
                Debug("Inspecting Item {0}", item.Title);
                // The web URL gets a trailing slash before the relative item URL is resolved
                // against it: for a web ending in /sites/a and item URL Docs/f.docx the result
                // ends in /sites/a/Docs/f.docx, while without the slash the segment a would be
                // replaced.
                InspectSecurable(item, new Uri(new Uri(item.Web.Url + "/"), item.Url).ToString(), @"ListItem", item.UniqueId.ToString(), AccountName);
                // For a folder item the walk continues into the folder's files with unique role
                // assignments and into its subfolders, so nested folders recurse through this
                // branch.
                if (item.Folder != null)
                {
                    SPFolder itemFolder = item.Folder;
                    foreach (SPFile file in itemFolder.Files)
                    {
                        if (StopProcessing()) return;
                        if (file.Item.HasUniqueRoleAssignments)
                            InspectSecurable(file.Item, AccountName);
                    }
                    foreach (SPFolder subfolder in itemFolder.SubFolders)
                        if (subfolder.Item != null)
                            InspectSecurable(subfolder.Item, AccountName);
                }
            }
            else if (securable is SPList)
            {
                SPList list = securable as SPList;
                // The root folder's server-relative URL starts with a slash, so resolving it
                // against the parent web URL keeps only that URL's scheme and host and yields the
                // list's absolute address.
                string identifier = list.RootFolder.ServerRelativeUrl;

                Debug("Inspecting List {0};", identifier);
                InspectSecurable(list, new Uri(new Uri(list.ParentWeb.Url), identifier).ToString(), @"List", list.ID.ToString(), AccountName);
                // Document libraries are walked through their root folder; other lists report only
                // items with unique role assignments, using the item's relative URL and without
                // descending into folders.
                if (list is SPDocumentLibrary)
                {
                    InspectSecurable(list.RootFolder, AccountName);
                }
                else
                {
                    foreach (SPListItem item in list.Items)
                    {
                        if (StopProcessing()) return;
                        if (item.HasUniqueRoleAssignments)
                            this.InspectSecurable(item, item.Url, "ListItem", item.UniqueId.ToString(), AccountName);
                    }
                }
            }
        }

        /// <summary>
        /// The start object comes from the same URL that opened the site, so SharePointUrl can
        /// point at a web, list, folder or item and the walk begins there. The first three branches
        /// fill dt, which the closing block normalizes, passes to Completed and counts.
        /// </summary>
        public override void Run()
        {
            using (var site = new SPSite(SharePointUrl))
            using (var web = site.OpenWeb())
            {
                var target = web.GetObject(SharePointUrl);
                Info("Processing {0}", target.GetType().Name);
                SetContext(site.Url);
                if (Action.Value == UserAccessAction.ListAllUsers)
                {
                    var snapshot = new Snapshot();
                    List<string> Accounts = new List<string>();
                    Sharepoint.GetUsers(web).OfType<SPUser>().ToList()
                        .ForEach(user => Accounts.Add(user.LoginName));
                    // AccountNames keeps these names afterwards, so a later run with another
                    // action inspects them unless the caller sets the field again.
                    AccountNames = Accounts.ToArray();
                    dt = Sharepoint.BuildDataTable(this, "Site,PermissionLevel,Type,Permissions,Id,AccountName".Split(','));
                    foreach (string AccountName in AccountNames)
                        this.InspectSecurable(target, AccountName);
                    Sharepoint.Normalize(dt);
                    snapshot.Table = dt;
                    string content = snapshot.TransformText();
                    var now = System.DateTime.Now;
                    if (ReportFolder.IsEmpty())
                        ReportFolder = Instruction.GenerateRandomFolder();
                    // Date parts are not zero-padded: month 3, day 7, hour 9 and minute 5 give
                    // ...37-95 after the year. The template text is written as-is under this .xlsx
                    // name.
                    var file = ReportFolder.FillUpPath(
                        String.Format(@"HardPSiteUserAccess-{0}{1}{2}-{3}{4}.xlsx"
                        , now.Year, now.Month, now.Day, now.Hour, now.Minute));
                    Info("Archiving HardPSiteUserAccess in {0}", file);
                    File.WriteAllText(file, content);
                    RecordProcessingReport(this, RecordReport(@"Site Security Labeled Report", file));
                }
                else if (Action.Value == UserAccessAction.CalculatePermissions)
                {
                    this.dt = Sharepoint.BuildDataTable(this, "Site,PermissionLevel,Type,Permissions,Id,AccountName".Split(','));

                    foreach (string AccountName in AccountNames)
                        this.InspectSecurable(target, AccountName);
                }
                else if (Action.Value == UserAccessAction.ListMembership)
                {
                    dt = Sharepoint.BuildDataTable(this, "Group,Membership,AccountName".Split(','));
                    foreach (string AccountName in AccountNames)
                    {
                        // Clone copies only the schema, so each account starts from an empty table
                        // with dt's three columns, and Merge appends its rows to dt.
                        var dataTable = this.InspectWeb(web, AccountName, dt.Clone());
                        dt.Merge(dataTable);
                    }
                }
                else
                {
                    // This branch reports through InspectWeb's own table; dt is not assigned here,
                    // so on a fresh instance the closing block is skipped.
                    this.InspectWeb(web);
                }
                if (this.dt != null)
                {
                    Sharepoint.Normalize(this.dt);
                    this.Completed(this, this.dt);
                    Info("{0} rows found", this.dt.Rows.Count);
                }
            }
        }

        /// <summary>
        /// Collects group membership rows for one account: EnsureUser resolves the name on the web
        /// and a processing report is recorded for that user. In each group, a member with the
        /// user's ID gives a Member row. When the user is not a site admin, members that are site
        /// admins and whose login contains Administrators are checked as role groups through a role
        /// provider.
        /// </summary>
        private DataTable InspectWeb(SPWeb web, string UserName, DataTable table)
        {
            SPUser user = web.EnsureUser(UserName);
            Debug("Inspecting {0}", user.ID);

            bool isSiteAdmin = user.IsSiteAdmin;
            RecordProcessingReport(this, RecordReport(user));

            foreach (SPGroup group in web.Groups)
            {
                foreach (SPUser Member in group.Users)
                {
                    if (Member.ID == user.ID)
                    {
                        table.Rows.Add(
                                group.Name, @"Member", UserName);
                        Info("{0} has no administrative rights", group.Name, group.LoginName);
                    }
                    else if (!isSiteAdmin)
                    {
                        if (Member.IsSiteAdmin)
                        {
                            if (Member.LoginName.Contains(@"Administrators"))
                            {
                                string login = Member.LoginName;
                                // The part before the backslash is the domain, used as the role
                                // provider name; Roles.Providers returns null for an unknown name,
                                // and that member is passed over.
                                string[] loginParts = login.Split(new char[] { '\\' });
                                string domain = loginParts[0];
                                System.Web.Security.RoleProvider roleProvider = Roles.Providers[domain];
                                if (roleProvider == null)
                                    continue;
                                string[] roles = roleProvider.GetRolesForUser(user.LoginName.Split(new char[] { '\\' }).Last());
                                if (roles.FirstOrDefault(p => Member.LoginName == p) != null)
                                {
                                    table.Rows.Add(
                                        group.Name, string.Format(@"This user is local administrator by group {0}", Member.Name), UserName);

                                    Info(@"Local administrator; {0}/{1}/{2}",
                                        group.Name, group.LoginName, Member.Name);
                                }
                            }
                        }
                    }
                }
            }
            return table;
        }    
    }  
}
