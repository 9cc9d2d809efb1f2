// Stand-in for SharePoint (assembly Microsoft.SharePoint): list item event receivers. Item
// changes fire the receivers registered on the list (and those a web feature binds to the list's
// template): the -ing events first, where a receiver can cancel, then the -ed events. Not
// SharePoint's own code; see the README.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Microsoft.SharePoint.Administration;

namespace Microsoft.SharePoint
{
    public enum SPEventReceiverType
    {
        InvalidReceiver = -1,
        ItemAdding = 1,
        ItemUpdating = 2,
        ItemDeleting = 3,
        ItemCheckingIn = 4,
        ItemCheckingOut = 5,
        ItemUncheckingOut = 6,
        ItemAdded = 10001,
        ItemUpdated = 10002,
        ItemDeleted = 10003,
        ItemCheckedIn = 10004,
        ItemCheckedOut = 10005,
        ItemUncheckedOut = 10006
    }

    public enum SPEventReceiverSynchronization
    {
        Default = 0,
        Synchronous = 1,
        Asynchronous = 2
    }

    public enum SPEventReceiverStatus
    {
        Continue = 0,
        CancelNoError = 1,
        CancelWithError = 2,
        CancelWithRedirectUrl = 3
    }

    public class SPEventReceiverBase
    {
        [ThreadStatic]
        private static bool firingDisabled;

        /// <summary>Whether item changes made on this thread fire receivers.</summary>
        public bool EventFiringEnabled
        {
            get { return !firingDisabled; }
            set { firingDisabled = !value; }
        }

        internal static bool FiringDisabled
        {
            get { return firingDisabled; }
            set { firingDisabled = value; }
        }

        protected void DisableEventFiring()
        {
            firingDisabled = true;
        }

        protected void EnableEventFiring()
        {
            firingDisabled = false;
        }
    }

    public class SPItemEventReceiver : SPEventReceiverBase
    {
        public virtual void ItemAdding(SPItemEventProperties properties)
        {
        }

        public virtual void ItemAdded(SPItemEventProperties properties)
        {
        }

        public virtual void ItemUpdating(SPItemEventProperties properties)
        {
        }

        public virtual void ItemUpdated(SPItemEventProperties properties)
        {
        }

        public virtual void ItemDeleting(SPItemEventProperties properties)
        {
        }

        public virtual void ItemDeleted(SPItemEventProperties properties)
        {
        }

        public virtual void ItemCheckingIn(SPItemEventProperties properties)
        {
        }

        public virtual void ItemCheckedIn(SPItemEventProperties properties)
        {
        }

        public virtual void ItemCheckingOut(SPItemEventProperties properties)
        {
        }

        public virtual void ItemCheckedOut(SPItemEventProperties properties)
        {
        }

        public virtual void ItemUncheckingOut(SPItemEventProperties properties)
        {
        }

        public virtual void ItemUncheckedOut(SPItemEventProperties properties)
        {
        }
    }

    /// <summary>Field values before or after the change, by internal name.</summary>
    public sealed class SPItemEventDataCollection : IEnumerable
    {
        private readonly Hashtable values = new Hashtable(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, object> changed = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        public object this[string key]
        {
            get { return this.values[key]; }
            set
            {
                this.values[key] = value;
                this.changed[key] = value;
            }
        }

        internal void Load(IDictionary<string, object> source)
        {
            foreach (KeyValuePair<string, object> pair in source)
            {
                this.values[pair.Key] = pair.Value;
            }
        }

        /// <summary>The values receivers set.</summary>
        public Dictionary<string, object> ChangedProperties
        {
            get { return this.changed; }
        }

        public IEnumerator GetEnumerator()
        {
            return this.values.GetEnumerator();
        }
    }

    public sealed class SPItemEventProperties
    {
        private readonly SPList list;
        private SPListItem listItem;

        internal SPItemEventProperties(SPEventReceiverType eventType, SPList list, SPListItem listItem, int listItemId)
        {
            this.EventType = eventType;
            this.list = list;
            this.listItem = listItem;
            this.ListItemId = listItemId;
            this.BeforeProperties = new SPItemEventDataCollection();
            this.AfterProperties = new SPItemEventDataCollection();
            this.UserLoginName = StandIn.CurrentLogin;
        }

        public SPEventReceiverType EventType { get; private set; }

        public SPList List
        {
            get { return this.list; }
        }

        public Guid ListId
        {
            get { return this.list.ID; }
        }

        public string ListTitle
        {
            get { return this.list.Title; }
        }

        public SPListItem ListItem
        {
            get { return this.listItem; }
        }

        public int ListItemId { get; private set; }

        public SPWeb Web
        {
            get { return this.list.ParentWeb; }
        }

        public string WebUrl
        {
            get { return this.list.ParentWeb.Url; }
        }

        public string RelativeWebUrl
        {
            get { return this.list.ParentWeb.ServerRelativeUrl; }
        }

        public Guid SiteId
        {
            get { return this.list.ParentWeb.Site.ID; }
        }

        public Guid WebId
        {
            get { return this.list.ParentWeb.ID; }
        }

        public SPWeb OpenWeb()
        {
            // This returns the list's own parent web object, while SharePoint's OpenWeb opens a
            // new SPWeb instance that the caller is expected to dispose.
            return this.list.ParentWeb;
        }

        public SPSite OpenSite()
        {
            return new SPSite(this.SiteId);
        }

        public SPItemEventDataCollection BeforeProperties { get; private set; }

        public SPItemEventDataCollection AfterProperties { get; private set; }

        public string BeforeUrl { get; internal set; }

        public string AfterUrl { get; internal set; }

        public bool Cancel { get; set; }

        public string ErrorMessage { get; set; }

        public SPEventReceiverStatus Status { get; set; }

        public string RedirectUrl { get; set; }

        public string UserLoginName { get; private set; }

        public string ReceiverData { get; internal set; }

        internal bool Cancelled
        {
            get { return this.Cancel || this.Status != SPEventReceiverStatus.Continue; }
        }
    }

    public sealed class SPEventReceiverDefinition
    {
        private readonly SPList list;

        internal SPEventReceiverDefinition(SPList list)
        {
            this.list = list;
            this.Id = Guid.NewGuid();
            this.SequenceNumber = 10000;
        }

        public Guid Id { get; private set; }

        /// <summary>The feature that bound the receiver, if a feature did.</summary>
        internal Guid FeatureId { get; set; }

        public string Name { get; set; }

        public SPEventReceiverType Type { get; set; }

        public string Assembly { get; set; }

        public string Class { get; set; }

        public string Data { get; set; }

        public int SequenceNumber { get; set; }

        public SPEventReceiverSynchronization Synchronization { get; set; }

        /// <summary>Registers the receiver on its list.</summary>
        public void Update()
        {
            if (this.list != null && !this.list.receivers.Contains(this))
            {
                this.list.receivers.Add(this);
            }
        }

        public void Delete()
        {
            if (this.list != null)
            {
                this.list.receivers.Remove(this);
            }
        }

        /// <summary>Runs synchronously: every -ing event, and -ed events that ask for it.</summary>
        internal bool IsSynchronous
        {
            get { return (int)this.Type < 10000 || this.Synchronization == SPEventReceiverSynchronization.Synchronous; }
        }
    }

    public sealed class SPEventReceiverDefinitionCollection : IEnumerable<SPEventReceiverDefinition>
    {
        private readonly SPList list;

        internal SPEventReceiverDefinitionCollection(SPList list)
        {
            this.list = list;
        }

        public int Count
        {
            get { return this.list.receivers.Count; }
        }

        public SPEventReceiverDefinition this[int index]
        {
            get { return this.list.receivers[index]; }
        }

        /// <summary>A new definition; it is registered by its Update.</summary>
        public SPEventReceiverDefinition Add()
        {
            return new SPEventReceiverDefinition(this.list);
        }

        public void Add(SPEventReceiverType receiverType, string assembly, string className)
        {
            SPEventReceiverDefinition definition = new SPEventReceiverDefinition(this.list);
            definition.Type = receiverType;
            definition.Assembly = assembly;
            definition.Class = className;
            definition.Update();
        }

        public IEnumerator<SPEventReceiverDefinition> GetEnumerator()
        {
            return this.list.receivers.ToList().GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return this.GetEnumerator();
        }
    }

    /// <summary>Item operations with their receivers, as SharePoint runs them.</summary>
    internal static class SPEventManager
    {
        /// <summary>Receivers that web-scoped features bind to every list of a template in a web.</summary>
        internal static IEnumerable<SPEventReceiverDefinition> ReceiversFor(SPList list, SPEventReceiverType type)
        {
            IEnumerable<SPEventReceiverDefinition> own = list.receivers.Where(r => r.Type == type);
            IEnumerable<SPEventReceiverDefinition> bound = list.ParentWeb.templateReceivers
                .Where(b => b.Key == (int)list.BaseTemplate).Select(b => b.Value).Where(r => r.Type == type);
            return own.Concat(bound).OrderBy(r => r.SequenceNumber).ToList();
        }

        /// <summary>Runs the receivers of one event; false when an -ing receiver cancelled.</summary>
        private static void Fire(SPItemEventProperties properties)
        {
            if (SPEventReceiverBase.FiringDisabled)
            {
                return;
            }
            // Every receiver runs inline on the calling thread before the item operation returns,
            // including asynchronous -ed receivers. SharePoint runs those in the background after
            // the change, but here an ItemAdded receiver has already finished when AddItem
            // returns.
            foreach (SPEventReceiverDefinition definition in ReceiversFor(properties.List, properties.EventType))
            {
                SPItemEventReceiver receiver = (SPItemEventReceiver)Activator.CreateInstance(SPFeatureDefinition.ResolveType(definition.Assembly, definition.Class));
                properties.ReceiverData = definition.Data;
                bool firingWas = SPEventReceiverBase.FiringDisabled;
                try
                {
                    Invoke(receiver, properties);
                }
                catch (Exception e)
                {
                    if (definition.IsSynchronous)
                    {
                        throw;
                    }
                    SPDiagnosticsService.Local.WriteTrace(0, new SPDiagnosticsCategory("Event Receivers", TraceSeverity.Unexpected, EventSeverity.Error),
                        TraceSeverity.Unexpected, "Event receiver {0} failed on {1}: {2}", definition.Class, properties.EventType, e);
                }
                finally
                {
                    SPEventReceiverBase.FiringDisabled = firingWas;
                }
                if ((int)properties.EventType < 10000 && properties.Cancelled)
                {
                    throw new SPException(string.IsNullOrEmpty(properties.ErrorMessage) ? "An event receiver has canceled the request." : properties.ErrorMessage);
                }
            }
        }

        private static void Invoke(SPItemEventReceiver receiver, SPItemEventProperties p)
        {
            switch (p.EventType)
            {
                case SPEventReceiverType.ItemAdding: receiver.ItemAdding(p); break;
                case SPEventReceiverType.ItemAdded: receiver.ItemAdded(p); break;
                case SPEventReceiverType.ItemUpdating: receiver.ItemUpdating(p); break;
                case SPEventReceiverType.ItemUpdated: receiver.ItemUpdated(p); break;
                case SPEventReceiverType.ItemDeleting: receiver.ItemDeleting(p); break;
                case SPEventReceiverType.ItemDeleted: receiver.ItemDeleted(p); break;
                case SPEventReceiverType.ItemCheckingIn: receiver.ItemCheckingIn(p); break;
                case SPEventReceiverType.ItemCheckedIn: receiver.ItemCheckedIn(p); break;
                case SPEventReceiverType.ItemCheckingOut: receiver.ItemCheckingOut(p); break;
                case SPEventReceiverType.ItemCheckedOut: receiver.ItemCheckedOut(p); break;
                case SPEventReceiverType.ItemUncheckingOut: receiver.ItemUncheckingOut(p); break;
                case SPEventReceiverType.ItemUncheckedOut: receiver.ItemUncheckedOut(p); break;
            }
        }

        /// <summary>The saved values of an item as a property bag, with the document's level.</summary>
        private static Dictionary<string, object> Snapshot(SPItemData data, int? level)
        {
            Dictionary<string, object> values = new Dictionary<string, object>(data.Values, StringComparer.OrdinalIgnoreCase);
            if (data.File != null)
            {
                values["vti_level"] = level ?? (int)data.File.Level;
                values["FileLeafRef"] = data.File.Name;
            }
            return values;
        }

        /// <summary>Carries what -ing receivers set in AfterProperties into the item's changes.</summary>
        private static void TakeAfterProperties(SPListItem item, SPItemEventProperties properties)
        {
            foreach (KeyValuePair<string, object> entry in properties.AfterProperties.ChangedProperties)
            {
                string key = entry.Key;
                if (item.ParentList.fields.Any(f => string.Equals(f.InternalName, key, StringComparison.OrdinalIgnoreCase)))
                {
                    item.Changes[key] = entry.Value;
                }
            }
        }

        private static SPItemEventProperties Properties(SPEventReceiverType type, SPListItem item, SPItemData data)
        {
            SPItemEventProperties properties = new SPItemEventProperties(type, item.ParentList, data == null ? null : new SPListItem(item.ParentList, data), data == null ? 0 : data.Id);
            if (data != null && data.File != null)
            {
                properties.BeforeUrl = properties.AfterUrl = data.File.ServerRelativeUrl.TrimStart('/');
            }
            return properties;
        }

        internal static void AddItem(SPListItem item, SPFileData file)
        {
            SPList list = item.ParentList;
            SPItemEventProperties adding = Properties(SPEventReceiverType.ItemAdding, item, null);
            adding.AfterProperties.Load(item.Changes);
            if (file != null)
            {
                adding.AfterUrl = file.ServerRelativeUrl.TrimStart('/');
            }
            Fire(adding);
            TakeAfterProperties(item, adding);

            SPItemData data = new SPItemData();
            SPUser user = list.ParentWeb.CurrentUser;
            lock (list.items)
            {
                data.Id = list.nextItemId++;
            }
            foreach (DictionaryEntry property in item.Properties)
            {
                data.Properties[property.Key] = property.Value;
            }
            if (!item.Changes.ContainsKey("ContentTypeId") && list.contentTypes.Count > 0)
            {
                data.Values["ContentTypeId"] = list.contentTypes[0].Id;
            }
            data.Values["Created"] = DateTime.Now;
            data.Values["Author"] = user.ID + ";#" + user.Name;
            data.UIVersion = list.EnableMinorVersions ? 1 : 512;
            if (list.EnableModeration)
            {
                data.ModerationStatus = list.EnableMinorVersions ? SPModerationStatusType.Draft : SPModerationStatusType.Pending;
            }
            if (file != null)
            {
                data.File = file;
                file.Item = data;
                file.List = list;
                if (list.ForceCheckout)
                {
                    file.CheckedOutBy = user.LoginName;
                    file.Level = SPFileLevel.Checkout;
                    data.UIVersion = 1;
                }
                else
                {
                    file.Level = list.EnableMinorVersions ? SPFileLevel.Draft : SPFileLevel.Published;
                }
            }
            item.Commit(data, true, false);
            lock (list.items)
            {
                list.items.Add(data);
            }

            SPItemEventProperties added = Properties(SPEventReceiverType.ItemAdded, item, data);
            added.AfterProperties.Load(Snapshot(data, null));
            Fire(added);
        }

        internal static void UpdateItem(SPListItem item, bool asUser, bool newVersion)
        {
            SPItemData data = item.Data;
            SPItemEventProperties updating = Properties(SPEventReceiverType.ItemUpdating, item, data);
            if (data.File != null)
            {
                updating.BeforeProperties.Load(Snapshot(data, null));
            }
            updating.AfterProperties.Load(item.Changes);
            Fire(updating);
            TakeAfterProperties(item, updating);
            item.Commit(data, asUser, newVersion);

            SPItemEventProperties updated = Properties(SPEventReceiverType.ItemUpdated, item, data);
            if (data.File != null)
            {
                updated.BeforeProperties.Load(Snapshot(data, null));
            }
            updated.AfterProperties.Load(Snapshot(data, null));
            Fire(updated);
        }

        internal static void DeleteItem(SPListItem item)
        {
            SPItemData data = item.Data;
            SPList list = item.ParentList;
            Fire(Properties(SPEventReceiverType.ItemDeleting, item, data));
            lock (list.items)
            {
                list.items.Remove(data);
            }
            SPItemEventProperties deleted = new SPItemEventProperties(SPEventReceiverType.ItemDeleted, list, null, data.Id);
            deleted.BeforeProperties.Load(Snapshot(data, null));
            Fire(deleted);
        }

        private static SPListItem ItemOf(SPFile file)
        {
            return new SPListItem(file.Data.List, file.Data.Item);
        }

        internal static void CheckOut(SPFile file)
        {
            SPFileData data = file.Data;
            if (data.CheckedOutBy != null)
            {
                throw new SPException("The file \"" + data.ServerRelativeUrl + "\" is checked out for editing by " + data.CheckedOutBy + ".");
            }
            if (data.Item == null)
            {
                data.CheckedOutBy = StandIn.CurrentLogin;
                return;
            }
            SPListItem item = ItemOf(file);
            Fire(Properties(SPEventReceiverType.ItemCheckingOut, item, data.Item));
            data.CheckedOutBy = StandIn.CurrentLogin;
            data.Level = SPFileLevel.Checkout;
            Fire(Properties(SPEventReceiverType.ItemCheckedOut, item, data.Item));
        }

        /// <summary>Checks a document in: a major check-in publishes the next major version, a minor one the next draft.</summary>
        internal static void CheckIn(SPFile file, SPCheckinType checkinType)
        {
            SPFileData data = file.Data;
            if (data.CheckedOutBy == null)
            {
                throw new SPException("The file \"" + data.ServerRelativeUrl + "\" is not checked out.");
            }
            SPFileLevel level = checkinType == SPCheckinType.MajorCheckIn || (checkinType == SPCheckinType.OverwriteCheckIn && !data.List.EnableMinorVersions)
                ? SPFileLevel.Published : SPFileLevel.Draft;
            if (data.Item != null)
            {
                SPListItem item = ItemOf(file);
                SPItemEventProperties checkingIn = Properties(SPEventReceiverType.ItemCheckingIn, item, data.Item);
                checkingIn.BeforeProperties.Load(Snapshot(data.Item, null));
                checkingIn.AfterProperties.Load(Snapshot(data.Item, (int)level));
                Fire(checkingIn);
                if (checkinType != SPCheckinType.OverwriteCheckIn)
                {
                    item.Snapshot(data.Item);
                    data.Item.UIVersion = level == SPFileLevel.Published ? (data.Item.UIVersion / 512 + 1) * 512 : data.Item.UIVersion + 1;
                }
                if (data.List.EnableModeration && level == SPFileLevel.Published)
                {
                    data.Item.ModerationStatus = SPModerationStatusType.Pending;
                }
            }
            data.CheckedOutBy = null;
            data.Level = level;
            data.TimeLastModified = DateTime.Now;
            if (data.Item != null)
            {
                SPItemEventProperties checkedIn = Properties(SPEventReceiverType.ItemCheckedIn, ItemOf(file), data.Item);
                checkedIn.AfterProperties.Load(Snapshot(data.Item, null));
                Fire(checkedIn);
            }
        }

        internal static void UndoCheckOut(SPFile file)
        {
            SPFileData data = file.Data;
            if (data.CheckedOutBy == null)
            {
                throw new SPException("The file \"" + data.ServerRelativeUrl + "\" is not checked out.");
            }
            if (data.Item != null)
            {
                Fire(Properties(SPEventReceiverType.ItemUncheckingOut, ItemOf(file), data.Item));
            }
            data.CheckedOutBy = null;
            data.Level = data.Item != null && data.Item.UIVersion % 512 != 0 ? SPFileLevel.Draft : SPFileLevel.Published;
            if (data.Item != null)
            {
                Fire(Properties(SPEventReceiverType.ItemUncheckedOut, ItemOf(file), data.Item));
            }
        }

        internal static void Publish(SPFile file)
        {
            SPFileData data = file.Data;
            if (data.CheckedOutBy != null)
            {
                throw new SPException("The file \"" + data.ServerRelativeUrl + "\" is checked out; check it in before publishing.");
            }
            data.Level = SPFileLevel.Published;
            if (data.Item != null)
            {
                SPListItem item = ItemOf(file);
                item.Snapshot(data.Item);
                data.Item.UIVersion = (data.Item.UIVersion / 512 + 1) * 512;
                if (data.List.EnableModeration)
                {
                    data.Item.ModerationStatus = SPModerationStatusType.Pending;
                }
                item.SystemUpdate(false);
            }
        }

        internal static void Moderate(SPFile file, SPModerationStatusType status)
        {
            SPFileData data = file.Data;
            if (data.Item == null || !data.List.EnableModeration)
            {
                throw new SPException("The list does not require content approval.");
            }
            data.Item.ModerationStatus = status;
            ItemOf(file).SystemUpdate(false);
        }
    }
}
