// Stands in for SharePoint (Microsoft.SharePoint.SPFile and SPFileCollection): a file of the
// in-memory farm with its bytes, version, check-out and moderation state, its list item (inside a
// library) and the web parts of a page.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web.UI.WebControls.WebParts;
using System.Xml.Linq;
using Microsoft.SharePoint.WebPartPages;

namespace Microsoft.SharePoint
{
    public class SPFile
    {
        public enum SPCheckOutType
        {
            Online = 0,
            Offline = 1,
            None = 2
        }

        public enum SPCheckOutStatus
        {
            None = 0,
            ShortTerm = 1,
            LongTerm = 2,
            LongTermOffline = 3
        }

        internal SPFolder Folder;
        internal string FileName;
        internal byte[] Bytes;
        private readonly bool exists;
        private readonly SPWeb missingWeb;
        private readonly string missingPath;
        internal SPListItem ItemImpl;
        internal string CheckedOutBy;
        private byte[] beforeCheckOut;
        internal int Major = 1;
        internal int Minor;
        internal readonly List<WebPartRecord> Parts = new List<WebPartRecord>();

        internal SPFile(SPFolder folder, string name, byte[] bytes)
        {
            Folder = folder;
            FileName = name;
            Bytes = bytes;
            exists = true;
            if (folder.List != null)
            {
                ItemImpl = new SPListItem(folder.List, null, this, 0) { Container = folder };
            }
        }

        /// <summary>A file object for a URL where there is no file.</summary>
        internal SPFile(SPWeb web, string serverRelativePath)
        {
            missingWeb = web;
            missingPath = serverRelativePath;
            FileName = serverRelativePath.Split('/').Last();
        }

        private SPList List => Folder == null ? null : Folder.List;

        public string Name => FileName;

        /// <summary>The URL relative to the file's web.</summary>
        public string Url => exists ? (Folder.Url.Length == 0 ? FileName : Folder.Url + "/" + FileName) : Urls.Below(missingPath, missingWeb.ServerRelativeUrl);

        public string ServerRelativeUrl => exists ? Urls.Join(Folder.ServerRelativeUrl, FileName) : missingPath;

        public bool Exists => exists;

        /// <summary>The file's list item; null outside lists.</summary>
        public SPListItem Item => ItemImpl;

        /// <summary>The folder holding the file (for a file that does not exist, the folder its URL names).</summary>
        public SPFolder ParentFolder => Folder ?? missingWeb.GetFolder(missingPath.Substring(0, Math.Max(missingPath.LastIndexOf('/'), 1)));

        private bool CheckedOutToMe => CheckedOutBy != null && Urls.Same(CheckedOutBy, Folder.Web.SiteImpl.CurrentUser.LoginName);

        public SPFileLevel Level => CheckedOutToMe ? SPFileLevel.Checkout : (Minor > 0 || Moderation != 0 ? SPFileLevel.Draft : SPFileLevel.Published);

        public SPCheckOutType CheckOutType => CheckedOutBy == null ? SPCheckOutType.None : SPCheckOutType.Online;

        public SPCheckOutStatus CheckOutStatus => CheckedOutBy == null ? SPCheckOutStatus.None : SPCheckOutStatus.ShortTerm;

        public SPUser CheckedOutByUser => CheckedOutBy == null ? null : Folder.Web.SiteImpl.EnsureUser(CheckedOutBy, false);

        /// <summary>The moderation status: 0 approved, 2 pending, 3 draft.</summary>
        internal int Moderation
        {
            get => ItemImpl == null ? 0 : Convert.ToInt32(ItemImpl.Values.TryGetValue("_ModerationStatus", out var v) ? v : 0);
            set { if (ItemImpl != null) ItemImpl.Values["_ModerationStatus"] = value; }
        }

        internal string Version => Major + "." + Minor;

        private void MustExist()
        {
            if (!exists) throw new FileNotFoundException("File Not Found: " + missingPath);
        }

        private void MustBeCheckedOutToMe()
        {
            if (!CheckedOutToMe) throw new InvalidOperationException("The file \"" + ServerRelativeUrl + "\" is not checked out.");
        }

        public void CheckOut()
        {
            MustExist();
            if (CheckedOutBy != null)
            {
                throw new InvalidOperationException("The file \"" + ServerRelativeUrl + "\" is checked out for editing by " + CheckedOutBy + ".");
            }
            CheckedOutBy = Folder.Web.SiteImpl.CurrentUser.LoginName;
            beforeCheckOut = Bytes;
            FarmFile.Commit();
        }

        public void CheckIn(string comment)
        {
            CheckIn(comment, List != null && List.EnableMinorVersions ? SPCheckinType.MinorCheckIn : SPCheckinType.MajorCheckIn);
        }

        public void CheckIn(string comment, SPCheckinType checkinType)
        {
            MustExist();
            MustBeCheckedOutToMe();
            CheckedOutBy = null;
            beforeCheckOut = null;
            if (checkinType == SPCheckinType.MinorCheckIn && List != null && List.EnableMinorVersions)
            {
                Minor++;
                Moderation = 3;
            }
            else if (checkinType != SPCheckinType.OverwriteCheckIn)
            {
                Major++;
                Minor = 0;
                Moderation = List != null && List.EnableModeration ? 2 : 0;
            }
            ItemImpl?.Stamp(false);
            FarmFile.Commit();
        }

        public void UndoCheckOut()
        {
            MustExist();
            if (CheckedOutBy == null) throw new InvalidOperationException("The file \"" + ServerRelativeUrl + "\" is not checked out.");
            if (beforeCheckOut != null) Bytes = beforeCheckOut;
            CheckedOutBy = null;
            beforeCheckOut = null;
            FarmFile.Commit();
        }

        /// <summary>Makes the current minor version a major one (pending approval in a moderated list).</summary>
        public void Publish(string comment)
        {
            MustExist();
            if (List == null || !List.EnableMinorVersions)
            {
                throw new InvalidOperationException("Publishing is only available in libraries with minor versions.");
            }
            if (CheckedOutBy != null) throw new InvalidOperationException("The file \"" + ServerRelativeUrl + "\" is checked out.");
            if (Minor == 0) throw new InvalidOperationException("The file \"" + ServerRelativeUrl + "\" has no draft to publish.");
            Major++;
            Minor = 0;
            Moderation = List.EnableModeration ? 2 : 0;
            FarmFile.Commit();
        }

        /// <summary>Approves a version pending approval; throws where content approval is off.</summary>
        public void Approve(string comment)
        {
            MustExist();
            if (List == null || !List.EnableModeration)
            {
                throw new InvalidOperationException("Content approval is not enabled for this list.");
            }
            if (Moderation != 2) throw new InvalidOperationException("The file \"" + ServerRelativeUrl + "\" is not pending approval.");
            Moderation = 0;
            FarmFile.Commit();
        }

        public Stream OpenBinaryStream()
        {
            MustExist();
            return new MemoryStream(Bytes, false);
        }

        public void SaveBinary(byte[] content, bool checkRequiredFields)
        {
            MustExist();
            if (List != null && List.ForceCheckout && !CheckedOutToMe)
            {
                throw new InvalidOperationException("The file \"" + ServerRelativeUrl + "\" must be checked out before it can be changed.");
            }
            Bytes = content ?? new byte[0];
            if (CheckedOutBy == null) NewVersion();
            ItemImpl?.Stamp(false);
            FarmFile.Commit();
        }

        internal void Overwrite(byte[] content)
        {
            if (CheckedOutBy != null && !CheckedOutToMe) throw new InvalidOperationException("The file \"" + ServerRelativeUrl + "\" is checked out for editing by " + CheckedOutBy + ".");
            Bytes = content ?? new byte[0];
            if (CheckedOutBy == null) NewVersion();
            ItemImpl?.Stamp(false);
        }

        private void NewVersion()
        {
            if (List != null && List.EnableMinorVersions) { Minor++; Moderation = 3; }
            else { Major++; Minor = 0; Moderation = List != null && List.EnableModeration ? 2 : 0; }
        }

        public void MoveTo(string newUrl, bool overwrite)
        {
            MustExist();
            var target = CopyTo(newUrl, overwrite, true);
            if (target != this) Remove();
            FarmFile.Commit();
        }

        public void CopyTo(string newUrl, bool overwrite)
        {
            MustExist();
            CopyTo(newUrl, overwrite, false);
            FarmFile.Commit();
        }

        private SPFile CopyTo(string newUrl, bool overwrite, bool move)
        {
            var web = Folder.Web;
            string path = web.Resolve(newUrl);
            if (Urls.Same(path, ServerRelativeUrl)) return this;
            int cut = path.LastIndexOf('/');
            var folder = web.FindFolder(cut <= 0 ? "/" : path.Substring(0, cut));
            if (folder == null) throw new DirectoryNotFoundException("Folder not found: " + path.Substring(0, Math.Max(cut, 0)));
            var copy = folder.AddFile(path.Substring(cut + 1), Bytes, overwrite);
            if (ItemImpl != null && copy.ItemImpl != null)
            {
                foreach (var v in ItemImpl.Values.Where(v => !SPListItem.Computed.Contains(v.Key))) copy.ItemImpl.Values[v.Key] = v.Value;
                if (move) foreach (var key in new[] { "Created", "Modified", "Author", "Editor" }) { if (ItemImpl.Values.ContainsKey(key)) copy.ItemImpl.Values[key] = ItemImpl.Values[key]; }
            }
            copy.Major = Major;
            copy.Minor = Minor;
            copy.Parts.AddRange(Parts.Select(p => p.Clone()));
            return copy;
        }

        internal void Remove()
        {
            lock (FarmFile.Sync)
            {
                Folder.FileList.Remove(this);
                if (ItemImpl != null) List.ItemList.Remove(ItemImpl);
            }
        }

        public void Update()
        {
            MustExist();
            FarmFile.Commit();
        }

        public SPLimitedWebPartManager GetLimitedWebPartManager(PersonalizationScope scope)
        {
            MustExist();
            return new SPLimitedWebPartManager(this, scope);
        }

        internal void Read(XElement e)
        {
            CheckedOutBy = FarmFile.Attr(e, "CheckedOutBy");
            var version = FarmFile.Attr(e, "Version");
            if (version != null)
            {
                Major = int.Parse(version.Split('.')[0]);
                Minor = int.Parse(version.Split('.')[1]);
            }
            if (ItemImpl != null)
            {
                ItemImpl.Read(e);
                Folder.List.AddItem(ItemImpl);
            }
            foreach (var p in e.Elements("WebPart")) Parts.Add(WebPartRecord.Read(p));
        }

        internal XElement Write()
        {
            var e = new XElement("File", new XAttribute("Name", FileName));
            if (Major != 1 || Minor != 0) e.SetAttributeValue("Version", Version);
            FarmFile.Set(e, "CheckedOutBy", CheckedOutBy);
            if (ItemImpl != null) ItemImpl.Write(e);
            e.Add(FarmFile.Content(Bytes));
            foreach (var p in Parts) e.Add(p.Write());
            return e;
        }
    }

    public class SPFileCollection : IEnumerable
    {
        private readonly SPFolder folder;

        internal SPFileCollection(SPFolder folder) { this.folder = folder; }

        /// <summary>Adds a file to the folder; the URL is the file name or an absolute, server-relative or web-relative URL.</summary>
        public SPFile Add(string url, byte[] content) => Add(url, content, false);

        public SPFile Add(string url, byte[] content, bool overwrite)
        {
            var target = folder;
            string name = url;
            if (url.Contains("/"))
            {
                string path = folder.Web.Resolve(url.Contains("://") || url.StartsWith("/") ? url : Urls.Join(folder.ServerRelativeUrl, url));
                int cut = path.LastIndexOf('/');
                target = folder.Web.FindFolder(cut <= 0 ? "/" : path.Substring(0, cut));
                if (target == null) throw new DirectoryNotFoundException("Folder not found for " + url);
                name = path.Substring(cut + 1);
            }
            var file = target.AddFile(name, content, overwrite);
            FarmFile.Commit();
            return file;
        }

        public SPFile Add(string url, Stream content, bool overwrite)
        {
            var bytes = new MemoryStream();
            content.CopyTo(bytes);
            return Add(url, bytes.ToArray(), overwrite);
        }

        public IEnumerator GetEnumerator() => folder.FileList.ToArray().GetEnumerator();
    }
}
