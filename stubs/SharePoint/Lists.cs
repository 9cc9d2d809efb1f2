// Stand-in for SharePoint (assembly Microsoft.SharePoint): lists, list items and their versions.
// Items keep their saved values in the list; an SPListItem object holds its own pending changes
// until Update, which fires the list's event receivers as SharePoint does. Not SharePoint's own
// code; see the README.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace Microsoft.SharePoint
{
    public enum SPListTemplateType
    {
        InvalidType = -1,
        NoListTemplate = 0,
        GenericList = 100,
        DocumentLibrary = 101,
        Survey = 102,
        Links = 103,
        Announcements = 104,
        Contacts = 105,
        Events = 106,
        Tasks = 107
    }

    public enum SPBaseType
    {
        UnspecifiedBaseType = -1,
        GenericList = 0,
        DocumentLibrary = 1,
        Unused = 2,
        DiscussionBoard = 3,
        Survey = 4,
        Issue = 5
    }

    public enum SPModerationStatusType
    {
        Approved = 0,
        Denied = 1,
        Pending = 2,
        Draft = 3,
        Scheduled = 4
    }

    public enum SPCheckinType
    {
        MinorCheckIn = 0,
        MajorCheckIn = 1,
        OverwriteCheckIn = 2
    }

    public enum SPFileLevel : byte
    {
        Published = 1,
        Draft = 2,
        Checkout = 255
    }

    public enum SPFileSystemObjectType
    {
        Invalid = -1,
        File = 0,
        Folder = 1,
        Web = 2
    }

    /// <summary>A list template a feature or the farm offers: its type, base type and schema.</summary>
    internal sealed class SPListTemplateDefinition
    {
        internal int Type;
        internal SPBaseType BaseType;
        internal Guid FeatureId;
        internal string Name;
        internal string SchemaPath;
    }

    public sealed class SPListCollection : IEnumerable<SPList>
    {
        private readonly SPWeb web;

        internal SPListCollection(SPWeb web)
        {
            this.web = web;
        }

        public int Count
        {
            get { return this.web.lists.Count; }
        }

        public SPList this[Guid uniqueID]
        {
            get
            {
                SPList list = this.web.lists.FirstOrDefault(l => l.ID == uniqueID);
                if (list == null)
                {
                    throw new SPException("List does not exist.");
                }
                return list;
            }
        }

        public SPList this[string strListName]
        {
            get
            {
                SPList list = this.TryGetList(strListName);
                if (list == null)
                {
                    throw new ArgumentException("List '" + strListName + "' does not exist at site with URL '" + this.web.Url + "'.");
                }
                return list;
            }
        }

        public SPList this[int index]
        {
            get { return this.web.lists[index]; }
        }

        public SPList TryGetList(string listTitle)
        {
            return this.web.lists.FirstOrDefault(l => string.Equals(l.Title, listTitle, StringComparison.OrdinalIgnoreCase));
        }

        public Guid Add(string title, string description, SPListTemplateType templateType)
        {
            return this.Add(title, description, null, null, (int)templateType, null);
        }

        /// <summary>
        /// Creates a list from a template: a built-in one, or one a feature installed (by its id
        /// and template type), whose schema gives the list's content types and fields.
        /// </summary>
        public Guid Add(string title, string description, string url, string featureId, int templateType, string docTemplateType)
        {
            if (this.TryGetList(title) != null)
            {
                throw new SPException("A list, survey, discussion board, or document library with the specified title already exists in this Web site.");
            }
            SPList list = SPListTemplates.Create(this.web, title, description, url, string.IsNullOrEmpty(featureId) ? Guid.Empty : new Guid(featureId), templateType);
            this.web.lists.Add(list);
            return list.ID;
        }

        public IEnumerator<SPList> GetEnumerator()
        {
            return this.web.lists.ToList().GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return this.GetEnumerator();
        }
    }

    public class SPList
    {
        private readonly SPWeb parentWeb;
        private readonly Guid id = Guid.NewGuid();
        private readonly SPFolder rootFolder;
        internal readonly List<SPItemData> items = new List<SPItemData>();
        internal readonly List<SPField> fields = new List<SPField>();
        internal readonly List<SPContentType> contentTypes = new List<SPContentType>();
        internal readonly List<SPView> views = new List<SPView>();
        internal readonly List<SPEventReceiverDefinition> receivers = new List<SPEventReceiverDefinition>();
        internal readonly SPRoleAssignmentCollection roleAssignments;
        private bool hasUniqueRoleAssignments;
        internal int nextItemId = 1;

        internal SPList(SPWeb parentWeb, string title, string description, string url, int templateType, SPBaseType baseType, Guid templateFeatureId)
        {
            this.parentWeb = parentWeb;
            this.Title = title;
            this.Description = description ?? string.Empty;
            this.BaseTemplate = (SPListTemplateType)templateType;
            this.BaseType = baseType;
            this.TemplateFeatureId = templateFeatureId;
            this.roleAssignments = new SPRoleAssignmentCollection(this);
            string leaf = string.IsNullOrEmpty(url) ? (baseType == SPBaseType.DocumentLibrary ? title : "Lists/" + title) : url.TrimStart('/');
            this.rootFolder = new SPFolder(parentWeb, this, parentWeb.ServerRelativeUrl.TrimEnd('/') + "/" + leaf);
            this.EnableVersioning = baseType == SPBaseType.DocumentLibrary;
            this.ReadSecurity = 1;
        }

        public Guid ID
        {
            get { return this.id; }
        }

        public string Title { get; set; }

        public string Description { get; set; }

        public SPListTemplateType BaseTemplate { get; private set; }

        public SPBaseType BaseType { get; private set; }

        public Guid TemplateFeatureId { get; private set; }

        public SPWeb ParentWeb
        {
            get { return this.parentWeb; }
        }

        public string ParentWebUrl
        {
            get { return this.parentWeb.ServerRelativeUrl; }
        }

        public SPFolder RootFolder
        {
            get { return this.rootFolder; }
        }

        public bool EnableVersioning { get; set; }

        public bool EnableMinorVersions { get; set; }

        public bool EnableModeration { get; set; }

        public bool ForceCheckout { get; set; }

        public bool Hidden { get; set; }

        public bool OnQuickLaunch { get; set; }

        public bool NavigateForFormsPages { get; set; }

        /// <summary>1: users read all items; 2: users read only their own.</summary>
        public int ReadSecurity { get; set; }

        public int ItemCount
        {
            get { return this.items.Count(i => !i.IsFolder); }
        }

        public SPListItemCollection Items
        {
            get { return new SPListItemCollection(this, this.items.Where(i => !i.IsFolder).Select(i => new SPListItem(this, i)).ToList()); }
        }

        public SPFieldCollection Fields
        {
            get { return new SPFieldCollection(this.fields, this, this.parentWeb); }
        }

        public SPContentTypeCollection ContentTypes
        {
            get { return new SPContentTypeCollection(this.contentTypes, this, this.parentWeb); }
        }

        public SPViewCollection Views
        {
            get { return new SPViewCollection(this.views); }
        }

        public SPEventReceiverDefinitionCollection EventReceivers
        {
            get { return new SPEventReceiverDefinitionCollection(this); }
        }

        public SPView DefaultView
        {
            get { return this.views.FirstOrDefault(); }
        }

        public string DefaultViewUrl
        {
            get { return this.rootFolder.ServerRelativeUrl + (this.BaseType == SPBaseType.DocumentLibrary ? "/Forms/AllItems.aspx" : "/AllItems.aspx"); }
        }

        public string DefaultDisplayFormUrl
        {
            get { return this.FormUrl("DispForm.aspx"); }
        }

        public string DefaultEditFormUrl
        {
            get { return this.FormUrl("EditForm.aspx"); }
        }

        public string DefaultNewFormUrl
        {
            get { return this.FormUrl("NewForm.aspx"); }
        }

        private string FormUrl(string page)
        {
            return this.rootFolder.ServerRelativeUrl + (this.BaseType == SPBaseType.DocumentLibrary ? "/Forms/" : "/") + page;
        }

        public bool HasUniqueRoleAssignments
        {
            get { return this.hasUniqueRoleAssignments; }
        }

        public SPRoleAssignmentCollection RoleAssignments
        {
            get { return this.hasUniqueRoleAssignments ? this.roleAssignments : this.parentWeb.EffectiveRoleAssignments; }
        }

        /// <summary>Gives the list its own role assignments, copying the web's when asked.</summary>
        public void BreakRoleInheritance(bool copyRoleAssignments)
        {
            if (!this.hasUniqueRoleAssignments)
            {
                if (copyRoleAssignments)
                {
                    this.roleAssignments.CopyFrom(this.parentWeb.EffectiveRoleAssignments);
                }
                this.hasUniqueRoleAssignments = true;
            }
        }

        public bool DoesUserHavePermissions(SPBasePermissions permissionMask)
        {
            return this.RoleAssignments.Grants(this.parentWeb.CurrentUser, permissionMask);
        }

        public bool DoesUserHavePermissions(SPUser user, SPBasePermissions permissionMask)
        {
            return this.RoleAssignments.Grants(user, permissionMask);
        }

        public SPListItem GetItemById(int id)
        {
            SPItemData data = this.items.FirstOrDefault(i => i.Id == id);
            if (data == null)
            {
                throw new ArgumentException("Item does not exist. It may have been deleted by another user.");
            }
            return new SPListItem(this, data);
        }

        public SPListItem GetItemByUniqueId(Guid uniqueId)
        {
            SPItemData data = this.items.FirstOrDefault(i => i.UniqueId == uniqueId);
            if (data == null)
            {
                throw new ArgumentException("Item does not exist. It may have been deleted by another user.");
            }
            return new SPListItem(this, data);
        }

        /// <summary>The items that match the query's CAML, in its order, up to its row limit.</summary>
        public SPListItemCollection GetItems(SPQuery query)
        {
            return new SPListItemCollection(this, SPCaml.Select(this, query).Select(d => new SPListItem(this, d)).ToList());
        }

        public SPListItem AddItem()
        {
            return new SPListItem(this, null);
        }

        /// <summary>
        /// This stub's Update does nothing, because list settings already take effect when they are
        /// set. In SharePoint, Update is what saves changes to a list's properties.
        /// </summary>
        public void Update()
        {
        }

        public void Delete()
        {
            this.parentWeb.lists.Remove(this);
        }

        public override string ToString()
        {
            return this.Title;
        }
    }

    public class SPDocumentLibrary : SPList
    {
        internal SPDocumentLibrary(SPWeb parentWeb, string title, string description, string url, int templateType, Guid templateFeatureId)
            : base(parentWeb, title, description, url, templateType, SPBaseType.DocumentLibrary, templateFeatureId)
        {
        }
    }

    /// <summary>The saved state of one item: field values, property bag, versions and file.</summary>
    internal sealed class SPItemData
    {
        internal int Id;
        internal Guid UniqueId = Guid.NewGuid();
        internal bool IsFolder;
        internal Dictionary<string, object> Values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        internal Hashtable Properties = new Hashtable();
        internal int UIVersion = 512;
        internal List<SPListItemVersion> History = new List<SPListItemVersion>();
        internal SPModerationStatusType ModerationStatus = SPModerationStatusType.Approved;
        internal SPFileData File;

        internal string VersionLabel
        {
            get { return string.Format(CultureInfo.InvariantCulture, "{0}.{1}", this.UIVersion / 512, this.UIVersion % 512); }
        }
    }

    public class SPListItem
    {
        private readonly SPList list;
        private SPItemData data;
        private readonly Dictionary<string, object> changes = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        private readonly Hashtable newProperties;

        internal SPListItem(SPList list, SPItemData data)
        {
            this.list = list;
            this.data = data;
            if (data == null)
            {
                this.newProperties = new Hashtable();
            }
        }

        internal SPItemData Data
        {
            get { return this.data; }
        }

        internal bool IsNew
        {
            get { return this.data == null; }
        }

        public SPList ParentList
        {
            get { return this.list; }
        }

        public SPWeb Web
        {
            get { return this.list.ParentWeb; }
        }

        public int ID
        {
            get { return this.data == null ? 0 : this.data.Id; }
        }

        public Guid UniqueId
        {
            get { return this.data == null ? Guid.Empty : this.data.UniqueId; }
        }

        public string Title
        {
            get { return Convert.ToString(this.GetValue("Title"), CultureInfo.InvariantCulture); }
        }

        /// <summary>The file name for a document, else the title.</summary>
        public string Name
        {
            get { return this.data != null && this.data.File != null ? this.data.File.Name : this.Title; }
        }

        public string DisplayName
        {
            get { return this.Name; }
        }

        public string Url
        {
            get
            {
                string folder = this.list.RootFolder.ServerRelativeUrl.Substring(this.list.ParentWeb.ServerRelativeUrl.TrimEnd('/').Length).TrimStart('/');
                return folder + "/" + (this.data != null && this.data.File != null ? this.data.File.Name : this.ID + "_.000");
            }
        }

        public SPFileSystemObjectType FileSystemObjectType
        {
            get { return this.data != null && this.data.IsFolder ? SPFileSystemObjectType.Folder : SPFileSystemObjectType.File; }
        }

        public SPFieldCollection Fields
        {
            get { return this.list.Fields; }
        }

        public SPContentTypeId ContentTypeId
        {
            get
            {
                object id = this.GetValue("ContentTypeId");
                if (id is SPContentTypeId)
                {
                    return (SPContentTypeId)id;
                }
                return id == null ? this.list.contentTypes.Select(ct => ct.Id).FirstOrDefault() : new SPContentTypeId(id.ToString());
            }
        }

        public SPContentType ContentType
        {
            get
            {
                SPContentTypeId id = this.ContentTypeId;
                return this.list.contentTypes.FirstOrDefault(ct => ct.Id == id);
            }
        }

        /// <summary>The item's property bag, saved with the item.</summary>
        public Hashtable Properties
        {
            get { return this.data == null ? this.newProperties : this.data.Properties; }
        }

        public SPFile File
        {
            get { return this.data != null && this.data.File != null ? new SPFile(this.list.ParentWeb, this.data.File) : null; }
        }

        public SPFolder Folder
        {
            // This stub always returns null, even for an item whose saved data marks it as a
            // folder. SharePoint returns that folder for a folder item.
            get { return null; }
        }

        public SPListItemVersionCollection Versions
        {
            get { return this.data == null ? new SPListItemVersionCollection(new List<SPListItemVersion>()) : new SPListItemVersionCollection(this.data); }
        }

        public SPModerationInformation ModerationInformation
        {
            get { return this.list.EnableModeration && this.data != null ? new SPModerationInformation(this.data) : null; }
        }

        internal SPField FieldFor(string name)
        {
            SPField field = this.list.fields.FirstOrDefault(f => string.Equals(f.InternalName, name, StringComparison.OrdinalIgnoreCase))
                ?? this.list.fields.FirstOrDefault(f => string.Equals(f.Title, name, StringComparison.OrdinalIgnoreCase));
            if (field == null)
            {
                throw new ArgumentException("Value does not fall within the expected range. (No field " + name + " in the list " + this.list.Title + ".)");
            }
            return field;
        }

        /// <summary>A field's value as SharePoint hands it out: numbers as double, multi-column values as SPFieldMultiColumnValue.</summary>
        public object this[string fieldName]
        {
            get { return this.FieldFor(fieldName).FromStored(this.RawValue(this.FieldFor(fieldName).InternalName)); }
            set { this.changes[this.FieldFor(fieldName).InternalName] = this.FieldFor(fieldName).StoredForm(value); }
        }

        public object this[Guid fieldId]
        {
            get
            {
                SPField field = this.list.Fields[fieldId];
                return field.FromStored(this.RawValue(field.InternalName));
            }
            set
            {
                SPField field = this.list.Fields[fieldId];
                this.changes[field.InternalName] = field.StoredForm(value);
            }
        }

        internal object GetValue(string internalName)
        {
            return this.RawValue(internalName);
        }

        /// <summary>The pending or saved value, or the value SharePoint computes for the built-in columns.</summary>
        internal object RawValue(string internalName)
        {
            object value;
            if (this.changes.TryGetValue(internalName, out value))
            {
                return value;
            }
            if (this.data == null)
            {
                return null;
            }
            switch (internalName.ToLowerInvariant())
            {
                case "id":
                    return this.data.Id;
                case "uniqueid":
                case "guid":
                    return this.data.UniqueId;
                case "contenttype":
                    SPContentType ct = this.ContentType;
                    return ct == null ? null : ct.Name;
                case "_uiversionstring":
                case "version":
                    return this.data.VersionLabel;
                case "_uiversion":
                    return this.data.UIVersion;
                case "_moderationstatus":
                    return (int)this.data.ModerationStatus;
                case "fileleafref":
                    // A list item (not a document) is named after its id, as SharePoint stores it.
                    return this.data.File != null ? this.data.File.Name : this.data.Id + "_.000";
                case "fileref":
                    return this.data.File != null ? this.data.File.ServerRelativeUrl : null;
                case "fsobjtype":
                    return this.data.IsFolder ? 1 : 0;
            }
            return this.data.Values.TryGetValue(internalName, out value) ? value : null;
        }

        /// <summary>Pending changes and, for a new item, nothing else: what AfterProperties carries.</summary>
        internal Dictionary<string, object> Changes
        {
            get { return this.changes; }
        }

        public bool DoesUserHavePermissions(SPBasePermissions permissionMask)
        {
            return this.list.DoesUserHavePermissions(permissionMask);
        }

        public bool DoesUserHavePermissions(SPUser user, SPBasePermissions permissionMask)
        {
            return this.list.DoesUserHavePermissions(user, permissionMask);
        }

        /// <summary>Saves the changes as the current user, as a new version where the list keeps versions.</summary>
        public void Update()
        {
            this.Save(true, true);
        }

        public void SystemUpdate()
        {
            this.Save(false, true);
        }

        public void SystemUpdate(bool incrementListItemVersion)
        {
            this.Save(false, incrementListItemVersion);
        }

        public void UpdateOverwriteVersion()
        {
            this.Save(true, false);
        }

        private void Save(bool asUser, bool newVersion)
        {
            if (this.data == null)
            {
                SPEventManager.AddItem(this, null);
                return;
            }
            SPEventManager.UpdateItem(this, asUser, newVersion);
        }

        /// <summary>Writes the changes into the saved item (the event manager calls this once receivers agreed).</summary>
        internal void Commit(SPItemData target, bool asUser, bool newVersion)
        {
            if (newVersion && this.list.EnableVersioning && target.Id != 0)
            {
                this.Snapshot(target);
                target.UIVersion = this.list.EnableMinorVersions ? target.UIVersion + 1 : (target.UIVersion / 512 + 1) * 512;
            }
            foreach (KeyValuePair<string, object> change in this.changes)
            {
                target.Values[change.Key] = change.Value;
            }
            if (asUser)
            {
                SPUser user = this.list.ParentWeb.CurrentUser;
                target.Values["Modified"] = DateTime.Now;
                target.Values["Editor"] = user.ID + ";#" + user.Name;
            }
            this.changes.Clear();
            this.data = target;
        }

        internal void Snapshot(SPItemData target)
        {
            target.History.Insert(0, new SPListItemVersion(target.UIVersion, target.VersionLabel, new Dictionary<string, object>(target.Values, StringComparer.OrdinalIgnoreCase)));
        }

        internal void Bind(SPItemData target)
        {
            this.data = target;
        }

        public void Delete()
        {
            SPEventManager.DeleteItem(this);
        }

        public Guid Recycle()
        {
            // The item is deleted permanently through the same path as Delete. The returned Guid
            // is new and names no recycle bin entry. SharePoint moves the item to the recycle bin
            // and returns the id of that entry.
            SPEventManager.DeleteItem(this);
            return Guid.NewGuid();
        }

        public override string ToString()
        {
            return this.Name;
        }
    }

    public sealed class SPModerationInformation
    {
        private readonly SPItemData data;

        internal SPModerationInformation(SPItemData data)
        {
            this.data = data;
        }

        public SPModerationStatusType Status
        {
            get { return this.data.ModerationStatus; }
            set { this.data.ModerationStatus = value; }
        }

        /// <summary>
        /// The comment is kept only on this object, and the Versions property builds a fresh object
        /// on every read, so the value is lost. SharePoint saves the moderation comment with the
        /// item when it is updated.
        /// </summary>
        public string Comment { get; set; }
    }

    public class SPListItemCollection : IEnumerable<SPListItem>
    {
        private readonly SPList list;
        private readonly List<SPListItem> items;

        internal SPListItemCollection(SPList list, List<SPListItem> items)
        {
            this.list = list;
            this.items = items;
        }

        public int Count
        {
            get { return this.items.Count; }
        }

        public SPListItem this[int index]
        {
            get { return this.items[index]; }
        }

        public SPListItem this[Guid uniqueId]
        {
            get { return this.list.GetItemByUniqueId(uniqueId); }
        }

        public SPList List
        {
            get { return this.list; }
        }

        public SPListItem GetItemById(int id)
        {
            return this.list.GetItemById(id);
        }

        /// <summary>A new item of the list; it is saved by its Update.</summary>
        public SPListItem Add()
        {
            return new SPListItem(this.list, null);
        }

        public void Delete(int index)
        {
            this.items[index].Delete();
        }

        public IEnumerator<SPListItem> GetEnumerator()
        {
            return this.items.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return this.GetEnumerator();
        }
    }

    public sealed class SPListItemVersion
    {
        private readonly Dictionary<string, object> values;

        internal SPListItemVersion(int versionId, string label, Dictionary<string, object> values)
        {
            this.VersionId = versionId;
            this.VersionLabel = label;
            this.values = values;
            // The time is set when the object is built. The current version is rebuilt on every
            // read of Versions, so it shows the time of that read. SharePoint gives the time the
            // version was actually saved.
            this.Created = DateTime.Now;
        }

        public int VersionId { get; private set; }

        public string VersionLabel { get; private set; }

        public DateTime Created { get; private set; }

        public bool IsCurrentVersion { get; internal set; }

        public object this[string fieldName]
        {
            get
            {
                object value;
                return this.values.TryGetValue(fieldName, out value) ? value : null;
            }
        }
    }

    /// <summary>An item's versions, the current one first.</summary>
    public sealed class SPListItemVersionCollection : IEnumerable<SPListItemVersion>
    {
        private readonly List<SPListItemVersion> versions;

        internal SPListItemVersionCollection(List<SPListItemVersion> history)
        {
            this.versions = history;
        }

        internal SPListItemVersionCollection(SPItemData data)
        {
            SPListItemVersion current = new SPListItemVersion(data.UIVersion, data.VersionLabel, data.Values);
            current.IsCurrentVersion = true;
            this.versions = new List<SPListItemVersion> { current };
            this.versions.AddRange(data.History);
        }

        public int Count
        {
            get { return this.versions.Count; }
        }

        public SPListItemVersion this[int index]
        {
            get { return this.versions[index]; }
        }

        public IEnumerator<SPListItemVersion> GetEnumerator()
        {
            return this.versions.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return this.GetEnumerator();
        }
    }

    public sealed class SPView
    {
        internal SPView(string title, string url)
        {
            this.ID = Guid.NewGuid();
            this.Title = title;
            this.Url = url;
        }

        public Guid ID { get; private set; }

        public string Title { get; set; }

        public string Url { get; private set; }

        public string ToolbarTemplateName { get; set; }

        /// <summary>
        /// This stub's Update does nothing, because view changes already take effect when they are
        /// set. In SharePoint, Update is what saves a view's changes.
        /// </summary>
        public void Update()
        {
        }
    }

    public sealed class SPViewCollection : IEnumerable<SPView>
    {
        private readonly List<SPView> views;

        internal SPViewCollection(List<SPView> views)
        {
            this.views = views;
        }

        public int Count
        {
            get { return this.views.Count; }
        }

        public SPView this[string title]
        {
            get
            {
                SPView view = this.views.FirstOrDefault(v => string.Equals(v.Title, title, StringComparison.OrdinalIgnoreCase));
                if (view == null)
                {
                    throw new ArgumentException("The view " + title + " does not exist.");
                }
                return view;
            }
        }

        public SPView this[Guid id]
        {
            get { return this.views.First(v => v.ID == id); }
        }

        public IEnumerator<SPView> GetEnumerator()
        {
            return this.views.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return this.GetEnumerator();
        }
    }
}
