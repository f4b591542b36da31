// Stands in for SharePoint (Microsoft.SharePoint.SPFolder and SPFolderCollection): the folder tree
// of a web in the in-memory farm; a list's root folder and its subfolders belong to the list.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace Microsoft.SharePoint
{
    public class SPFolder
    {
        internal readonly SPWeb Web;
        internal readonly SPFolder ParentFolderImpl;
        internal readonly string FolderName;
        internal readonly SPList List;
        internal SPListItem ItemImpl;
        internal readonly List<SPFolder> Subs = new List<SPFolder>();
        internal readonly List<SPFile> FileList = new List<SPFile>();
        internal bool Missing;
        private readonly Guid uniqueId;

        internal SPFolder(SPWeb web, SPFolder parent, string name, SPList list)
        {
            Web = web;
            ParentFolderImpl = parent;
            FolderName = name;
            List = list;
            uniqueId = parent == null ? Guid.Empty : Guid.NewGuid();
        }

        public string Name => Missing ? FolderName.Split('/').Last() : FolderName;

        /// <summary>The URL relative to the web ("" for the web's root folder).</summary>
        public string Url => ParentFolderImpl == null ? FolderName : (ParentFolderImpl.Url.Length == 0 ? FolderName : ParentFolderImpl.Url + "/" + FolderName);

        public string ServerRelativeUrl => Urls.Join(Web.ServerRelativeUrl, Url);

        public SPWeb ParentWeb => Web;

        public Guid ParentListId => List == null ? Guid.Empty : List.ID;

        public Guid ContainingDocumentLibrary => List is SPDocumentLibrary ? List.ID : Guid.Empty;

        /// <summary>The list item of a folder inside a list; null for a list's root folder and folders outside lists.</summary>
        public SPListItem Item => ItemImpl;

        public Guid UniqueId => uniqueId;

        public SPFileCollection Files => new SPFileCollection(this);

        public SPFolderCollection SubFolders => new SPFolderCollection(Subs.ToArray());

        /// <summary>The folder at a path below this one, made with its parents where missing; the last one belongs to the list given.</summary>
        internal SPFolder Ensure(string relativeUrl, SPList list)
        {
            var parts = relativeUrl.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
            var folder = this;
            for (int i = 0; i < parts.Length; i++)
            {
                var next = folder.Subs.FirstOrDefault(f => Urls.Same(f.FolderName, parts[i]));
                if (next == null)
                {
                    next = i == parts.Length - 1 && list != null ? new SPFolder(Web, folder, parts[i], list) : folder.NewSub(parts[i]);
                    lock (FarmFile.Sync) folder.Subs.Add(next);
                }
                folder = next;
            }
            return folder;
        }

        /// <summary>A subfolder; inside a list it gets its list item.</summary>
        private SPFolder NewSub(string name)
        {
            var sub = new SPFolder(Web, this, name, List);
            if (List != null)
            {
                sub.ItemImpl = new SPListItem(List, sub, null, 0);
                var ct = List.ContentTypeList.FirstOrDefault(c => c.Id.ToString().StartsWith("0x0120"));
                if (ct != null) sub.ItemImpl.Values["ContentTypeId"] = ct.Id.ToString();
                sub.ItemImpl.Stamp(true);
                List.AddItem(sub.ItemImpl);
            }
            return sub;
        }

        /// <summary>Adds a file, or overwrites the one of that name when overwrite is set; in a list the file gets its item.</summary>
        internal SPFile AddFile(string name, byte[] content, bool overwrite)
        {
            var existing = FileList.FirstOrDefault(f => Urls.Same(f.FileName, name));
            if (existing != null)
            {
                if (!overwrite) throw new InvalidOperationException("A file with the name " + existing.ServerRelativeUrl + " already exists.");
                existing.Overwrite(content);
                return existing;
            }
            var file = new SPFile(this, name, content ?? new byte[0]);
            if (List != null)
            {
                if (List.ForceCheckout) { file.CheckedOutBy = Web.SiteImpl.CurrentUser.LoginName; file.Major = 0; file.Minor = 1; }
                else if (List.EnableMinorVersions) { file.Major = 0; file.Minor = 1; file.Moderation = 3; }
                else file.Moderation = List.EnableModeration ? 2 : 0;
                var ct = List.ContentTypeList.FirstOrDefault(c => !c.Id.ToString().StartsWith("0x0120"));
                if (ct != null) file.ItemImpl.Values["ContentTypeId"] = ct.Id.ToString();
                file.ItemImpl.Stamp(true);
                List.AddItem(file.ItemImpl);
            }
            lock (FarmFile.Sync) FileList.Add(file);
            return file;
        }

        /// <summary>Removes this folder (and all it holds) from its parent and its list.</summary>
        internal void Remove()
        {
            lock (FarmFile.Sync)
            {
                foreach (var sub in Subs.ToArray()) sub.Remove();
                foreach (var file in FileList.ToArray()) file.Remove();
                if (ItemImpl != null) List.ItemList.Remove(ItemImpl);
                ParentFolderImpl.Subs.Remove(this);
            }
        }

        /// <summary>Whether the folder has anything of its own to write (a folder only leading to lists has not).</summary>
        private bool Holds() => List != null || FileList.Count > 0 || Subs.Any(s => s.List == null && s.Holds()) || Subs.Count == 0;

        internal void ReadContent(XElement e)
        {
            foreach (var x in e.Elements())
            {
                switch (x.Name.LocalName)
                {
                    case "Folder":
                        var sub = Subs.FirstOrDefault(f => Urls.Same(f.FolderName, FarmFile.Attr(x, "Name"))) ?? NewSub(FarmFile.Attr(x, "Name"));
                        if (!Subs.Contains(sub)) Subs.Add(sub);
                        if (sub.ItemImpl != null) sub.ItemImpl.Read(x);
                        sub.ReadContent(x);
                        break;
                    case "File":
                        var file = new SPFile(this, FarmFile.Attr(x, "Name"), FarmFile.Content(x.Element("Content")));
                        FileList.Add(file);
                        file.Read(x);
                        break;
                    case "Item":
                        if (List == null) break;
                        var item = new SPListItem(List, null, null, 0) { Container = this };
                        item.Read(x);
                        List.AddItem(item);
                        break;
                }
            }
        }

        internal void WriteContent(XElement e)
        {
            if (List != null)
            {
                foreach (var item in List.ItemList.Where(i => i.Container == this && i.FileOf == null && i.FolderOf == null)) e.Add(item.Write(new XElement("Item")));
            }
            foreach (var file in FileList) e.Add(file.Write());
            foreach (var sub in Subs.Where(s => (s.List == null || s.List == List) && s.Holds()))
            {
                var x = new XElement("Folder", new XAttribute("Name", sub.FolderName));
                if (sub.ItemImpl != null) sub.ItemImpl.Write(x);
                sub.WriteContent(x);
                e.Add(x);
            }
        }
    }

    public class SPFolderCollection : IEnumerable
    {
        private readonly SPFolder[] folders;

        internal SPFolderCollection(SPFolder[] folders) { this.folders = folders; }

        public IEnumerator GetEnumerator() => folders.GetEnumerator();
    }
}
