// Stand-in for SharePoint (assembly Microsoft.SharePoint): folders and files. A document is the
// file of an item in its library; other files (module pages) belong to their web's folders. Not
// SharePoint's own code; see the README.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web.UI.WebControls.WebParts;
using Microsoft.SharePoint.WebPartPages;

namespace Microsoft.SharePoint
{
    /// <summary>A web part placed on a page, in a zone at an index.</summary>
    internal sealed class SPPlacedWebPart
    {
        internal WebPart Part;
        internal string ZoneId;
        internal int ZoneIndex;
    }

    /// <summary>The saved state of one file.</summary>
    internal sealed class SPFileData
    {
        internal string Name;
        internal string FolderUrl;
        internal byte[] Content = new byte[0];
        internal Hashtable Properties = new Hashtable();
        internal SPFileLevel Level = SPFileLevel.Published;
        internal string CheckedOutBy;
        internal DateTime TimeLastModified = DateTime.Now;
        internal SPList List;
        internal SPItemData Item;
        /// <summary>For a file a feature's module provisioned (ghosted), the file in the feature it stands for.</summary>
        internal string SetupPath;
        internal readonly List<SPPlacedWebPart> WebParts = new List<SPPlacedWebPart>();

        internal string ServerRelativeUrl
        {
            get { return this.FolderUrl.TrimEnd('/') + "/" + this.Name; }
        }
    }

    public class SPFolder
    {
        private readonly SPWeb web;
        private readonly SPList list;
        private readonly string serverRelativeUrl;
        private readonly Hashtable properties = new Hashtable();
        private readonly bool exists;

        internal SPFolder(SPWeb web, SPList list, string serverRelativeUrl) : this(web, list, serverRelativeUrl, true)
        {
        }

        private SPFolder(SPWeb web, SPList list, string serverRelativeUrl, bool exists)
        {
            this.web = web;
            this.list = list;
            this.serverRelativeUrl = SPSite.NormaliseUrl(serverRelativeUrl);
            this.exists = exists;
        }

        /// <summary>A list's root folder, or the web's root folder, at this URL; else a folder object that does not exist.</summary>
        internal static SPFolder Find(SPWeb web, string url)
        {
            string path = web.ServerRelativePath(url);
            SPWeb owner = web.Site.WebForPath(path);
            if (string.Equals(owner.ServerRelativeUrl, path, StringComparison.OrdinalIgnoreCase))
            {
                return owner.RootFolder;
            }
            SPList list = owner.lists.FirstOrDefault(l => string.Equals(l.RootFolder.ServerRelativeUrl, path, StringComparison.OrdinalIgnoreCase));
            return list != null ? list.RootFolder : new SPFolder(owner, null, path, false);
        }

        public string Name
        {
            get { return this.serverRelativeUrl.Substring(this.serverRelativeUrl.LastIndexOf('/') + 1); }
        }

        public string ServerRelativeUrl
        {
            get { return this.serverRelativeUrl; }
        }

        /// <summary>The folder's URL relative to its web.</summary>
        public string Url
        {
            get { return this.serverRelativeUrl.Substring(this.web.ServerRelativeUrl.TrimEnd('/').Length).TrimStart('/'); }
        }

        public bool Exists
        {
            get { return this.exists; }
        }

        public SPWeb ParentWeb
        {
            get { return this.web; }
        }

        public Guid ParentListId
        {
            get { return this.list == null ? Guid.Empty : this.list.ID; }
        }

        /// <summary>The folder's property bag; it is kept as soon as it is set.</summary>
        public Hashtable Properties
        {
            get { return this.properties; }
        }

        public SPFileCollection Files
        {
            get { return new SPFileCollection(this.web, this); }
        }

        /// <summary>
        /// This stub's Update does nothing, because property bag changes are already held in memory
        /// as they are made. In SharePoint, Update is the call that saves a folder's changes.
        /// </summary>
        public void Update()
        {
        }
    }

    public class SPFile
    {
        public enum SPCheckOutType
        {
            Online = 0,
            Offline = 1,
            None = 2
        }

        private readonly SPWeb web;
        private readonly SPFileData data;
        private readonly string missingUrl;

        internal SPFile(SPWeb web, SPFileData data)
        {
            this.web = web;
            this.data = data;
        }

        private SPFile(SPWeb web, string missingUrl)
        {
            this.web = web;
            this.missingUrl = missingUrl;
        }

        internal SPFileData Data
        {
            get { return this.data; }
        }

        internal static SPFile Find(SPWeb web, string url)
        {
            string path = web.ServerRelativePath(url);
            SPWeb owner = web.Site.WebForPath(path);
            SPFileData found = FindData(owner, path);
            return found != null ? new SPFile(owner, found) : new SPFile(owner, path);
        }

        internal static SPFileData FindData(SPWeb web, string path)
        {
            foreach (SPList list in web.lists)
            {
                SPItemData item = list.items.FirstOrDefault(i => i.File != null && string.Equals(i.File.ServerRelativeUrl, path, StringComparison.OrdinalIgnoreCase));
                if (item != null)
                {
                    return item.File;
                }
            }
            SPFileData file;
            return web.files.TryGetValue(path, out file) ? file : null;
        }

        public bool Exists
        {
            get { return this.data != null; }
        }

        private SPFileData Existing
        {
            get
            {
                if (this.data == null)
                {
                    throw new FileNotFoundException("The file " + this.missingUrl + " does not exist.");
                }
                return this.data;
            }
        }

        public string Name
        {
            get { return this.data != null ? this.data.Name : this.missingUrl.Substring(this.missingUrl.LastIndexOf('/') + 1); }
        }

        public string ServerRelativeUrl
        {
            get { return this.data != null ? this.data.ServerRelativeUrl : this.missingUrl; }
        }

        public string Url
        {
            get { return this.ServerRelativeUrl.Substring(this.web.ServerRelativeUrl.TrimEnd('/').Length).TrimStart('/'); }
        }

        public SPListItem Item
        {
            get { return this.Existing.Item == null ? null : new SPListItem(this.data.List, this.data.Item); }
        }

        public SPDocumentLibrary DocumentLibrary
        {
            get { return this.data == null ? null : this.data.List as SPDocumentLibrary; }
        }

        public SPFolder ParentFolder
        {
            get { return SPFolder.Find(this.web, this.Existing.FolderUrl); }
        }

        public Hashtable Properties
        {
            get { return this.Existing.Properties; }
        }

        public SPFileLevel Level
        {
            get { return this.Existing.Level; }
        }

        public SPCheckOutType CheckOutType
        {
            get { return this.Existing.CheckedOutBy == null ? SPCheckOutType.None : SPCheckOutType.Online; }
        }

        public SPUser CheckedOutByUser
        {
            get { return this.Existing.CheckedOutBy == null ? null : this.web.EnsureUser(this.data.CheckedOutBy); }
        }

        public int UIVersion
        {
            get { return this.Existing.Item == null ? 512 : this.data.Item.UIVersion; }
        }

        public string UIVersionLabel
        {
            get { return this.Existing.Item == null ? "1.0" : this.data.Item.VersionLabel; }
        }

        public DateTime TimeLastModified
        {
            get { return this.Existing.TimeLastModified; }
        }

        public long Length
        {
            get { return this.Existing.Content.LongLength; }
        }

        public byte[] OpenBinary()
        {
            return (byte[])this.Existing.Content.Clone();
        }

        public Stream OpenBinaryStream()
        {
            return new MemoryStream(this.OpenBinary(), false);
        }

        public void SaveBinary(byte[] file)
        {
            this.Existing.Content = (byte[])file.Clone();
            this.data.TimeLastModified = DateTime.Now;
        }

        public void CheckOut()
        {
            SPEventManager.CheckOut(this);
        }

        public void CheckIn(string comment)
        {
            this.CheckIn(comment, SPCheckinType.MinorCheckIn);
        }

        public void CheckIn(string comment, SPCheckinType checkinType)
        {
            // The check-in comment is ignored in this stub. SharePoint stores it as the check-in
            // comment of the new version.
            SPEventManager.CheckIn(this, checkinType);
        }

        public void UndoCheckOut()
        {
            SPEventManager.UndoCheckOut(this);
        }

        /// <summary>Makes the current draft a major version.</summary>
        public void Publish(string comment)
        {
            // The comment is dropped in this stub. SharePoint keeps it with the published version.
            SPEventManager.Publish(this);
        }

        /// <summary>Approves the file's item in a library that requires approval.</summary>
        public void Approve(string comment)
        {
            // The comment is dropped in this stub. SharePoint saves it as the item's approval
            // comment.
            SPEventManager.Moderate(this, SPModerationStatusType.Approved);
        }

        public void Deny(string comment)
        {
            // The comment is dropped in this stub. SharePoint saves it as the item's rejection
            // comment.
            SPEventManager.Moderate(this, SPModerationStatusType.Denied);
        }

        public void Update()
        {
            this.Existing.TimeLastModified = DateTime.Now;
        }

        public void Delete()
        {
            SPFileData file = this.Existing;
            if (file.Item != null)
            {
                new SPListItem(file.List, file.Item).Delete();
            }
            else
            {
                this.web.files.Remove(file.ServerRelativeUrl);
            }
        }

        public SPLimitedWebPartManager GetLimitedWebPartManager(PersonalizationScope scope)
        {
            return new SPLimitedWebPartManager(this.Existing, scope);
        }

        public override string ToString()
        {
            return this.ServerRelativeUrl;
        }
    }

    public sealed class SPFileCollection : IEnumerable<SPFile>
    {
        private readonly SPWeb web;
        private readonly SPFolder folder;

        internal SPFileCollection(SPWeb web, SPFolder folder)
        {
            this.web = web;
            this.folder = folder;
        }

        public SPFile this[string urlOfFile]
        {
            get
            {
                SPFile file = SPFile.Find(this.web, this.Resolve(urlOfFile));
                if (!file.Exists)
                {
                    throw new ArgumentException("The file " + urlOfFile + " does not exist.");
                }
                return file;
            }
        }

        public int Count
        {
            get { return this.Files().Count; }
        }

        private string Resolve(string url)
        {
            Uri absolute;
            if (url.StartsWith("/") || Uri.TryCreate(url, UriKind.Absolute, out absolute))
            {
                return url;
            }
            return this.folder.ServerRelativeUrl.TrimEnd('/') + "/" + url;
        }

        private List<SPFile> Files()
        {
            string path = this.folder.ServerRelativeUrl;
            List<SPFile> files = this.web.files.Values.Where(f => string.Equals(f.FolderUrl, path, StringComparison.OrdinalIgnoreCase)).Select(f => new SPFile(this.web, f)).ToList();
            foreach (SPList list in this.web.lists)
            {
                files.AddRange(list.items.Where(i => i.File != null && string.Equals(i.File.FolderUrl, path, StringComparison.OrdinalIgnoreCase)).Select(i => new SPFile(this.web, i.File)));
            }
            return files;
        }

        public SPFile Add(string urlOfFile, Stream file, bool overwrite)
        {
            using (MemoryStream copy = new MemoryStream())
            {
                file.CopyTo(copy);
                return this.Add(urlOfFile, copy.ToArray(), overwrite);
            }
        }

        /// <summary>
        /// Adds or overwrites a file. In a document library the file gets its item, and the
        /// library's receivers run; elsewhere it is a plain file of the web's folder.
        /// </summary>
        public SPFile Add(string urlOfFile, byte[] file, bool overwrite)
        {
            string path = this.web.ServerRelativePath(this.Resolve(urlOfFile));
            SPWeb owner = this.web.Site.WebForPath(path);
            SPFileData existing = SPFile.FindData(owner, path);
            if (existing != null)
            {
                if (!overwrite)
                {
                    throw new SPException("A file with the name " + path + " already exists.");
                }
                existing.Content = (byte[])file.Clone();
                existing.TimeLastModified = DateTime.Now;
                if (existing.Item != null)
                {
                    new SPListItem(existing.List, existing.Item).Update();
                }
                return new SPFile(owner, existing);
            }
            SPFileData data = new SPFileData();
            data.Name = path.Substring(path.LastIndexOf('/') + 1);
            data.FolderUrl = path.Substring(0, path.LastIndexOf('/'));
            data.Content = (byte[])file.Clone();
            SPList library = owner.lists.FirstOrDefault(l => l.BaseType == SPBaseType.DocumentLibrary && SPSite.IsUnder(data.FolderUrl, l.RootFolder.ServerRelativeUrl));
            if (library == null)
            {
                owner.files[path] = data;
                return new SPFile(owner, data);
            }
            data.List = library;
            SPListItem item = new SPListItem(library, null);
            SPEventManager.AddItem(item, data);
            return new SPFile(owner, data);
        }

        public IEnumerator<SPFile> GetEnumerator()
        {
            return this.Files().GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return this.GetEnumerator();
        }
    }
}
