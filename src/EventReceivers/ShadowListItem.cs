/*
 * Reacts to SharePoint list item events on a list of reading category items, where each item may
 * name a parent item through an Inherits column and each parent keeps an rauInheritedBy list of
 * the items that inherit from it. ItemAdded records a new item in its parent's list. ItemDeleting
 * refuses deletion while children remain, and otherwise removes the item from its parent's list.
 * ItemUpdating moves that entry when the parent or selected document changes, then rebuilds the
 * chain to recompute Title, rauILevel, rauLevel1 to rauLevel4 and rauNotifyPriority. ItemUpdated
 * copies the business description down to the children. Handlers share instance fields (inherited,
 * inheritedBy, contentType, inheritanceTree) that must be set before the helper methods that read
 * them, and they switch event firing off while writing, restoring the saved setting in a finally
 * block.
 */
using System;
using System.Collections;
using System.Linq;
using System.Security.Permissions;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Security;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.Workflow;
using Microsoft.SharePoint.Administration;
using System.Web;
using Zenvera.Service.Administration;
using Zenvera.Service.Helpers;
using System.Collections.Generic;
using Zenvera.Service.CustomFields;

namespace Zenvera.Service.EventReceivers
{
    /// <summary>
    /// List Item Events
    /// </summary>
    public class ShadowListItem : SPItemEventReceiver
    {
        /// <summary>
        /// Shared by every instance; the constructor passes it by reference, with _lock, to
        /// ServiceHelpers.InitialiseDiagnostics, so that call can set it, and every Diagnostics
        /// call reads it afterwards.
        /// </summary>
        public static TraceDetails traceDetails = null;
        /// <summary>
        /// Passed by reference to InitialiseDiagnostics alongside traceDetails, so all instances
        /// hand it the same lock object.
        /// </summary>
        static object _lock = new object();
        /// <summary>
        /// Per-instance logger filled by the constructor's InitialiseDiagnostics call and passed by
        /// reference to every Diagnostics trace and log call in the handlers.
        /// </summary>
        private RAULogger rauLogger;
        /// <summary>
        /// Holds SPListItem entries for the items above the current one, filled in ItemUpdating by
        /// GetInheritanceTree; SetTitle, SetLevel1234 and SetNotifyPriority cast each entry back to
        /// SPListItem, and SetNotifyPriority treats the last entry as the current item's direct
        /// parent.
        /// </summary>
        private ArrayList inheritanceTree;
        /// <summary>
        /// The children list of the parent being linked to; ItemAdded and ItemUpdating build it
        /// from inherited, SetInheritedBy adds the current item to it, and Update saves it back to
        /// the parent.
        /// </summary>
        private rauInheritedBy inheritedBy;
        /// <summary>
        /// The parent's ContentType field; SetInheritedBy uses its Id to read the content type name
        /// of both the parent and the current item, so it must be set before that call.
        /// </summary>
        private SPField contentType;

        // The Inherits Item - the Reading Category it will inherit from
        private SPListItem inherited = null;

        private SPContext _spContext;
        private HttpContext _httpContext;

        // Notification priority weights by level in the inheritance chain
        private static int[] libraryI = new int[] { 81, 52, 29 };
        /// <summary>
        /// Weights added by SetNotifyPriority, chosen by an item's type and indexed by its position
        /// in the chain; the first three arrays cover positions 0 to 2, and the docParent arrays
        /// cover 0 to 3 for Document reading categories, picked by the type of the item they
        /// inherit from.
        /// </summary>
        private static int[] contentTypeI = new int[] { 72, 45, 19 };
        private static int[] siteI = new int[] { 63, 34, 9 };
        private static int[] docParentLibrary = new int[] { 0, 800, 201, 15 };
        private static int[] docParentContentType = new int[] { 0, 700, 200, 10 };
        private static int[] docParentSite = new int[] { 0, 600, 100, 5 };

        /// <summary>
        /// Initializes a new instance of the <see cref="ShadowListItem"/> class.
        /// </summary>
        public ShadowListItem()
        {
            // The static trace details, the shared lock and this instance's logger all go by
            // reference, so that the helper can create or reuse them before any handler traces.
            ServiceHelpers.InitialiseDiagnostics(this, ref _lock, ref traceDetails, ref rauLogger);
            // Keep the contexts of the request that raised the event
            _spContext = SPContext.Current;
            _httpContext = HttpContext.Current;
        }

        /// <summary>
        /// An item is being added.
        /// </summary>
        public override void ItemAdding(SPItemEventProperties properties)
        {
            // Runs before the rest of the handler and gets properties by reference, so it can
            // change the event properties the checks below read.
            Documents.CheckSiteCollectionID(ref properties);

            // Entry trace; the matching exit trace only runs when the handler reaches its end, so
            // each early return below leaves no exit trace.
            Diagnostics.TraceToDeveloper(string.Format("++ItemAdding() List={0} - {1} Item ID={2}", properties.List.Title, properties.List.Description, properties.ListItemId.ToString()), 0, TraceSeverity.Medium, ref this.rauLogger, traceDetails);

            // For ItemAdding this returns null when the request carries no ContentType; on other
            // read errors it sets Cancel and ErrorMessage and still returns null, and the handler
            // carries on.
            SPFieldMultiColumnValue inheritedItem = this.GetInheritedColumnValue(properties, "ItemAdding");

            // An item restored from the recycle bin already has an ID
            if (properties.ListItemId != 0)
            {
                try
                {
                    // The restore page URL is built from the web URL, with the list GUID added as
                    // the List query parameter.
                    string url = SPUrlUtility.CombineUrl(properties.WebUrl, "_layouts/lfsRecyleBinRestore.aspx");
                    url += "?List=" + properties.ListId.ToString();
                    // Redirect ends the response and throws ThreadAbortException, which is caught
                    // below; the branch depends on a new item having ListItemId 0 during
                    // ItemAdding.
                    _httpContext.Response.Redirect(url);
                }
                catch (System.Threading.ThreadAbortException)
                {
                    // Squash the exception - Redirect always aborts the thread
                }
            }

            // With no Inherits value there is no parent to check, so the add goes ahead unchanged.
            if (inheritedItem == null || inheritedItem.Count == 0)
            {
                return;
            }
            // The first entry of the Inherits value holds the parent's item ID as text; an empty
            // entry means no parent.
            if (string.IsNullOrEmpty(inheritedItem[0]))
            {
                return;
            }

            // Has the inherited ReadingCategory been removed (deleted) from the list?
            string msg;
            try
            {
                // Only whether the lookup succeeds matters; a non-numeric ID makes int.Parse
                // throw, and an ID no longer in the list makes GetItemById throw, and either way
                // the catch cancels the add.
                SPListItem temp = properties.List.Items.GetItemById(int.Parse(inheritedItem[0]));
                Diagnostics.TraceToDeveloper(" The inherited itemReadingCategory is present in the list.", 0, TraceSeverity.Verbose, ref this.rauLogger, traceDetails);
            }
            catch (Exception ex)
            {
                msg = string.Format(" Lēgeris\nItem cannot be restored because the itemReadingCategory it rauInherits is no longer in the list.\n{0}", ex.Message);
                Diagnostics.TraceToDeveloper(msg, 0, TraceSeverity.Verbose, ref this.rauLogger, traceDetails);
                // Setting Cancel stops the add, and SharePoint shows ErrorMessage, which includes
                // the exception text, to the user.
                properties.Cancel = true;
                properties.ErrorMessage = msg;
                return;
            }
            Diagnostics.TraceToDeveloper("--ItemAdding()", 0, TraceSeverity.Medium, ref this.rauLogger, traceDetails);
        }

        /// <summary>
        /// An item was added.
        /// </summary>
        public override void ItemAdded(SPItemEventProperties properties)
        {
            // ItemAdded does not call CheckSiteCollectionID, unlike ItemAdding, ItemDeleting and
            // ItemUpdating.
            Diagnostics.TraceToDeveloper(string.Format("++ItemAdded() List={0} - {1} Item ID={2}", properties.List.Title, properties.List.Description, properties.ListItemId.ToString()), 0, TraceSeverity.Medium, ref this.rauLogger, traceDetails);

            // For ItemAdded the content type name comes from the posted ContentType, or from the
            // saved item when none was posted, and decides which Inherits column is read.
            SPFieldMultiColumnValue inheritedItem = this.GetInheritedColumnValue(properties, "ItemAdded");
            // With no parent, or an empty first entry, the item only needs one save.
            if (inheritedItem == null || inheritedItem.Count == 0 || string.IsNullOrEmpty(inheritedItem[0]))
            {
                // Just update the item so the RowID is set
                SPSecurity.CodeToRunElevated updateParent = () =>
                {
                    // The site and web are reopened by ID inside the delegate so they carry the
                    // elevated identity, and the using blocks dispose of them.
                    using (SPSite site = new SPSite(properties.SiteId))
                    {
                        using (SPWeb web = site.OpenWeb(properties.Web.ID))
                        {
                            // Get the iList - the List that this event handler is attached to
                            SPList list = web.Lists[properties.ListId];

                            // Get the iListItem that is being worked with
                            SPListItem current = list.GetItemById(properties.ListItemId);

                            // SystemUpdate(false) saves the item without changing Modified or
                            // Editor and without adding a version.
                            current.SystemUpdate(false);
                        }
                    }
                };
                // Returns straight after this save, so an item without a parent is never added to
                // any rauInheritedBy list.
                SPSecurity.RunWithElevatedPrivileges(updateParent);
                return;
            }

            // Saved here so the finally block puts back the caller's setting whether linking
            // succeeds, fails or is swallowed.
            bool originalEventFiringEnabled = this.EventFiringEnabled;
            try
            {
                try
                {
                    // Off so that saving the parent's list and this item does not raise this
                    // receiver's events part way through the linking.
                    this.EventFiringEnabled = false;
                    try
                    {
                        // Get the Inherited item - the item it will inherit from
                        inherited = properties.List.Items.GetItemById(int.Parse(inheritedItem[0]));

                        // Get the InheritedBy info for the Reading Category it will inherit from and prepare to update it
                        this.inheritedBy = new rauInheritedBy(this.inherited);

                        // Must come before SetInheritedBy, which reads content type names through
                        // this field's Id on both the parent and the new item.
                        this.contentType = this.inherited.Fields.GetFieldByInternalName("ContentType");

                        // Adds one entry for the new item, whose kind depends on the parent and
                        // child types, and throws for a pair it does not accept.
                        SetInheritedBy(properties);

                        // Update the InheritedBy
                        this.inheritedBy.Update();

                        // Add the ID of the "Reading Category to inherit from" to the new one
                        properties.ListItem["Inherits"] = this.inherited.ID.ToString();

                        // Turn on event firing so that our new values are updated
                        this.EventFiringEnabled = true;

                        // Saves the Inherits value without a new version; event firing was
                        // switched on just before this call by the existing step above.
                        properties.ListItem.SystemUpdate(false);
                    }
                    catch (Exception)
                    {
                        // If the failure came before the parent was found, inherited is still null
                        // and the error is dropped, so the item stays unlinked; otherwise it is
                        // rethrown to be logged.
                        if (this.inherited != null)
                        {
                            throw;
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Only logs, with whatever ErrorMessage currently holds, which may be empty
                    // here; the item has already been added, and the handler does not cancel
                    // anything.
                    Diagnostics.LogToOperations(ex, properties.ErrorMessage, 5800, EventSeverity.ErrorCritical, ref this.rauLogger, traceDetails);
                }
            }
            finally
            {
                // Restore EventFiringEnable
                this.EventFiringEnabled = originalEventFiringEnabled;
            }
            Diagnostics.TraceToDeveloper("--ItemAdded()", 0, TraceSeverity.Medium, ref this.rauLogger, traceDetails);
        }


        /// <summary>
        /// An item is being deleted.
        /// </summary>
        /// <param name="properties">Holds information about the current event.</param>
        public override void ItemDeleting(SPItemEventProperties properties)
        {
            // Runs before the content type and Inherits values are read below.
            Documents.CheckSiteCollectionID(ref properties);
            Diagnostics.TraceToDeveloper(string.Format("++ItemDeleting() List={0} - {1} Item ID={2}", properties.List.Title, properties.List.Description, properties.ListItemId.ToString()), 0, TraceSeverity.Medium, ref this.rauLogger, traceDetails);

            // For ItemDeleting the Inherits value is always read from the saved item, never from
            // AfterProperties.
            SPFieldMultiColumnValue inheritedItem = this.GetInheritedColumnValue(properties, "ItemDeleting");

            // Prevent firing while the inheritance is being updated
            bool originalEventFiringEnabled = this.EventFiringEnabled;
            try
            {
                // Off while the parent's list is changed, so saving it does not raise this
                // receiver's events.
                this.EventFiringEnabled = false;
                rauInheritedBy inheritedBy = new rauInheritedBy(properties.ListItem);
                // Refused when children remain, or when the list holds other items and the item's
                // content type ID starts with that ID and is 72 characters long, which makes it a
                // direct child of that content type.
                if (inheritedBy.Count > 0 || (properties.List.ItemCount > 1 
                    && properties.ListItem.ContentType.Id.ToString().StartsWith("0x01002A56619FB0899C4D829B03550DC5323C")
                    && properties.ListItem.ContentType.Id.ToString().Length == 72))
                {
                    // Cancelling here also stops the finally block from unhiding the content type,
                    // because that step requires Cancel to be false.
                    properties.Cancel = true;
                    properties.ErrorMessage = "Lēgeris: This item ReadingCategory cannot be deleted while it is inherited by other reading categories.";
                    // Restore EventFiringEnable & Return
                    return;
                }

                // Was the item inherited from another one?
                SPListItem inherited = null;
                try
                {
                    // With no Inherits value, inheritedItem is null and indexing it throws;
                    // inherited stays null, the catch drops the error, and the delete goes ahead
                    // without unlinking.
                    inherited = properties.List.Items.GetItemById(int.Parse(inheritedItem[0]));
                }
                catch (Exception)
                {
                    // Item was probably deleted from another list
                    if (inherited != null)
                    {
                        throw;
                    }
                }

                if (inherited != null)
                {
                    // The inherited reading category was found - remove the inheritance
                    rauInheritedBy inheritedBy2 = new rauInheritedBy(inherited);
                    // The entry for the item being deleted is removed from the parent's list, and
                    // Update then saves the list back to the parent.
                    inheritedBy2.Remove(properties.ListItem);
                    inheritedBy2.Update();
                    Diagnostics.TraceToDeveloper(string.Format(" Inheritance reference removed from itemReadingCategory={0} title={1}", inherited.ID.ToString(), inherited["Title"]), 0, TraceSeverity.Verbose, ref this.rauLogger, traceDetails);
                }
                inheritedItem = null;
            }
            catch (Exception ex)
            {
                // Any error while checking or unlinking cancels the delete and shows the message
                // and stack trace to the user.
                properties.Cancel = true;
                properties.ErrorMessage = "Lēgeris\nFATAL ERROR in ItemDeleted() " + ex.Message + "\n" + ex.StackTrace;

                Diagnostics.LogToOperations(ex, properties.ErrorMessage, 5800, EventSeverity.ErrorCritical, ref this.rauLogger, traceDetails);
            }
            finally
            {
                // Use elevated privileges - to cater for users which don't have access to the content type
                SPContentTypeId ctid = properties.ListItem.ContentTypeId;
                // This runs in the finally block, but only for a delete that goes ahead, not for a
                // refused or failed one. It makes visible again the list content type that
                // ItemUpdating hides for items whose content type is a direct child of this ID.
                if (!properties.Cancel && ctid.Parent.Equals(new SPContentTypeId("0x01002A56619FB0899C4D829B03550DC5323C")))
                {

                    SPSecurity.CodeToRunElevated elevated = () =>
                    {
                        // Site and web are reopened by ID inside the delegate so they carry the
                        // elevated identity and are disposed of by the using blocks.
                        using (SPSite site = new SPSite(properties.SiteId))
                        {
                            using (SPWeb web = site.OpenWeb(properties.Web.ID))
                            {
                                SPList list = web.Lists[properties.ListId];

                                // Looks up the list's copy of the item's content type by its ID,
                                // which is the one ItemUpdating hid.
                                SPContentType ct = list.ContentTypes[properties.ListItem.ContentTypeId];
                                ct.Hidden = false;
                                // Update saves the visibility change; without it, setting Hidden
                                // to false has no effect.
                                ct.Update();
                            }
                        }
                    };
                    SPSecurity.RunWithElevatedPrivileges(elevated);
                }

                // Restore EventFiringEnable
                this.EventFiringEnabled = originalEventFiringEnabled;
            }

            // Not reached on the refused path, which returns earlier, so only deletes that pass
            // the checks get the exit trace.
            Diagnostics.TraceToDeveloper("--ItemDeleting()", 0, TraceSeverity.Medium, ref this.rauLogger, traceDetails);
        }


        /// <summary>
        /// An item is being updated.
        /// </summary>
        public override void ItemUpdating(SPItemEventProperties properties)
        {
            // The entry trace is written before the null check, so an update with no ListItem
            // traces entry only.
            Diagnostics.TraceToDeveloper("++ItemUpdating()", 0, TraceSeverity.Medium, ref this.rauLogger, traceDetails);
            // Without a saved item there is nothing to compare or recompute, so the update
            // proceeds untouched.
            if (properties.ListItem == null)
            {
                return;
            }
            Documents.CheckSiteCollectionID(ref properties);

            // For ItemUpdating the Inherits value is read from AfterProperties only when the
            // request posts a ContentType; otherwise it comes from the saved item.
            SPFieldMultiColumnValue inheritedItem = this.GetInheritedColumnValue(properties, "ItemUpdating");

            // Prevent firing while the inheritance is being updated
            bool originalEventFiringEnabled = this.EventFiringEnabled;
            try
            {
                // Off while parents' lists are changed and saved during this update.
                this.EventFiringEnabled = false;

                // An absent or empty Inherits value, or an empty first entry, leaves the parent null.
                // An ID no longer in the list makes GetItemById throw, and the outer catch cancels
                // the update.
                this.inherited = inheritedItem == null || inheritedItem.Count == 0 || string.IsNullOrEmpty(inheritedItem[0]) ? null : properties.List.Items.GetItemById(int.Parse(inheritedItem[0]));

                // The reading category value comes from the posted string when present; otherwise
                // it is the saved value, cast to SPFieldMultiColumnValue.
                SPFieldMultiColumnValue iColumnValues = null;
                if (properties.AfterProperties[Consts.rauShadowItemSelectFieldInternalName.rau_x0020_Reading_x0020_Category.ToString()] != null)
                {
                    iColumnValues = new SPFieldMultiColumnValue((string)properties.AfterProperties[Consts.rauShadowItemSelectFieldInternalName.rau_x0020_Reading_x0020_Category.ToString()]);
                }
                else
                {
                    iColumnValues = (SPFieldMultiColumnValue)properties.ListItem[Consts.rauShadowItemSelectFieldInternalName.rau_x0020_Reading_x0020_Category.ToString()];
                }

                // Selects_x0020_Documents ends up true unless the IsJustATemplate column parses as
                // true; for example, "False" gives true, and text other than true or false makes
                // bool.Parse throw, which cancels the update.
                properties.AfterProperties["Selects_x0020_Documents"] = false;
                if (!bool.Parse(iColumnValues[(int)serviceConsts.ReadingCategoryFieldColumn.IsJustATemplate]))
                {
                    properties.AfterProperties["Selects_x0020_Documents"] = true;
                }

                try
                {
                    // Returns the Inherits field that matches the item's content type, or null for
                    // any other content type, which skips straight to the next steps.
                    SPField iInheritsField = GetInheritsFieldByContentTypeName(properties, properties.ListItem.ContentType.Name);

                    SPListItem oldInherited = null;
                    rauInheritedBy oldInheritedBy = null;
                    // Only items that already store an Inherits value can have an old parent to
                    // unlink; the final else branch covers items that have none yet.
                    if (iInheritsField != null && properties.ListItem[iInheritsField.Id] != null)
                    {
                        // The saved Inherits text is parsed so its first entry, the old parent ID,
                        // can be compared with the new one.
                        SPFieldMultiColumnValue wasInherits = new SPFieldMultiColumnValue(properties.ListItem[iInheritsField.Id].ToString());

                        // Did the inherits change?
                        if (inheritedItem != null && wasInherits[0] != inheritedItem[0])
                        {
                            // Remove the inheritance from the item it inherited before
                            oldInherited = properties.List.Items.GetItemById(int.Parse(wasInherits[0]));
                            // The old parent's list loses this item and is saved before any new
                            // link is made.
                            oldInheritedBy = new rauInheritedBy(oldInherited);
                            oldInheritedBy.Remove(properties.ListItem);
                            oldInheritedBy.Update();

                            // Null when the new Inherits value is empty, in which case the
                            // Inherits column is cleared instead of linking.
                            if (this.inherited != null)
                            {
                                // Get the Inherited item - the item it will inherit from - and update the InheritedBy
                                this.inherited = properties.List.Items.GetItemById(int.Parse(inheritedItem[0]));
                                // Same order as ItemAdded: build the new parent's list, take its
                                // ContentType field, add the item, save, then point Inherits at
                                // the parent.
                                this.inheritedBy = new rauInheritedBy(this.inherited);

                                this.contentType = this.inherited.Fields.GetFieldByInternalName("ContentType");
                                SetInheritedBy(properties);
                                this.inheritedBy.Update();
                                // Add the ID of the "Reading Category to inherit from" to the new one
                                properties.AfterProperties["Inherits"] = this.inherited.ID.ToString();
                            }
                            else
                            {
                                // Clears the column so that the item no longer names a parent.
                                properties.AfterProperties["Inherits"] = null;
                            }
                        }
                        else if (properties.ListItem.ContentType.Parent.Id.ToString() == "0x01002A56619FB0899C4D829B03550DC5323C00C0055CC9C47E44489C3E0C96A634523E" &&
                                 (properties.AfterProperties["Document"] == null ||
                                  properties.ListItem["Document"].ToString() != properties.AfterProperties["Document"].ToString()))
                        {
                            // No change in inherits, but the selected document is changing
                            oldInherited = properties.List.Items.GetItemById(int.Parse(wasInherits[0]));
                            // Reached when the parent is unchanged but the item's parent content
                            // type matches that ID and the posted Document is missing or differs
                            // from the saved one.
                            oldInheritedBy = new rauInheritedBy(oldInherited);

                            // The existing entry is removed only when a new Document value was
                            // posted; when none was posted, nothing is removed and an entry is
                            // added from the saved value.
                            if (properties.AfterProperties["Document"] != null)
                            {
                                oldInheritedBy.Remove(properties.ListItem);
                            }

                            // When the parent is unchanged, inherited is set to null so nothing
                            // else relinks it, and the Document entry is rebuilt in the same list.
                            if (oldInherited.ID == this.inherited.ID)
                            {
                                // Inherits and Inherited are the same - the change is the selected document
                                this.inherited = null;
                                if (properties.AfterProperties["Document"] == null)
                                {
                                    // Built from the saved Document value alone when the request
                                    // posts none.
                                    oldInheritedBy.Add(new rcSelectedDocument((SPFieldMultiColumnValue)properties.ListItem["Document"]));
                                }
                                else
                                {
                                    // Built from the posted Document text together with the item.
                                    oldInheritedBy.Add(new rcSelectedDocument(new SPFieldMultiColumnValue(properties.AfterProperties["Document"].ToString()), properties.ListItem));
                                }
                            }
                            else
                            {
                                // Builds the current parent's list and saves it, adding nothing to
                                // it.
                                rauInheritedBy inheritedBy2 = new rauInheritedBy(this.inherited);
                                inheritedBy2.Update();
                            }
                            // Saves the old parent's list with the removals and additions made
                            // above.
                            oldInheritedBy.Update();
                        }
                    }
                    else if (this.inherited != null)
                    {
                        // Ensure the column saves a reference to the item we inherit
                        properties.AfterProperties["Inherits"] = this.inherited.ID.ToString();
                    }
                }
                catch (Exception ex)
                {
                    // The message names the parent's ID and title when one is known; cancelling,
                    // logging and returning still pass through the outer finally, which restores
                    // event firing.
                    string msg = string.Format("Lēgeris: An error has occurred in ItemUpdating() inheriting {0} {1} {2} {3}", this.inherited == null ? "" : "ID=" + this.inherited.ID.ToString(), this.inherited == null ? "" : this.inherited.Title, ex.Message, ex.StackTrace);
                    properties.Cancel = true;
                    properties.ErrorMessage = msg;
                    Diagnostics.LogToOperations(ex, msg, 5800, EventSeverity.ErrorCritical, ref this.rauLogger, traceDetails);
                    return;
                }

                // Items whose content type is not a direct child of that ID get the chain columns
                // recomputed; direct children instead have their list content type hidden, which
                // ItemDeleting undoes.
                if (!properties.ListItem.ContentTypeId.Parent.Equals(new SPContentTypeId("0x01002A56619FB0899C4D829B03550DC5323C")))
                {
                    // Recalculate the InheritanceTree - ArrayList of RCs in the chain
                    this.inheritanceTree = new ArrayList();
                    // GetCurrentColumnValue prefers the posted Inherits value; with none, the tree
                    // stays empty and the item is treated as the top of its chain.
                    if (GetCurrentColumnValue("Inherits", properties) != null)
                    {
                        // Fills the tree by reference with the items above this one, which the
                        // following steps all read.
                        rauReadingCategoryShadowItemSelectFieldControl.GetInheritanceTree(ref this.inheritanceTree, properties.List, GetCurrentColumnValue("Inherits", properties));
                    }

                    // Recalculate the new Title of the RC, the new level of the RC, the new Level 1234 and the new rNotifyPriority
                    SetTitle(ref properties);
                    // The level is the number of items above this one; for example, a tree of two
                    // items gives 2.
                    properties.AfterProperties["rauILevel"] = this.inheritanceTree.Count;
                    // Must run after the tree is rebuilt, since both this call and
                    // SetNotifyPriority read the same inheritanceTree field.
                    SetLevel1234(ref properties);
                    SetNotifyPriority(ref properties);
                }
                else
                {
                    // Document Reading Category - hide the content type
                    SPContentType iCT = properties.ListItem.ParentList.ContentTypes[properties.ListItem.ContentTypeId];
                    // Saved only when the content type is still visible, so repeated updates do
                    // not save it again.
                    if (!iCT.Hidden)
                    {
                        iCT.Hidden = true;
                        iCT.Update();
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors outside the inner block, such as a failed parent lookup or an unparsable
                // template flag, cancel the update with the message and stack trace.
                properties.Cancel = true;
                properties.ErrorMessage = "Lēgeris\nFATAL ERROR in ItemUpdating() " + ex.Message + "\n" + ex.StackTrace;

                Diagnostics.LogToOperations(ex, properties.ErrorMessage, 5800, EventSeverity.ErrorCritical, ref this.rauLogger, traceDetails);
            }
            finally
            {
                // Restore EventFiringEnable
                this.EventFiringEnabled = originalEventFiringEnabled;
            }
            Diagnostics.TraceToDeveloper("--ItemUpdating()", 0, TraceSeverity.Medium, ref this.rauLogger, traceDetails);
        }

        /// <summary>
        /// An item was updated - pass the category title on to the items that inherit it.
        /// </summary>
        public override void ItemUpdated(SPItemEventProperties properties)
        {
            // Runs with whatever event firing setting is in place and has no try block, so any
            // failure here surfaces as an exception.
            Diagnostics.TraceToDeveloper("++ItemUpdated()", 0, TraceSeverity.Medium, ref this.rauLogger, traceDetails);

            // The children of the updated item, read from its own rauInheritedBy data.
            rauInheritedBy iInheritedBy = new rauInheritedBy(properties.ListItem);
            SPFieldMultiColumnValue iColumnValues = (SPFieldMultiColumnValue)properties.ListItem["rau_x0020_Reading_x0020_Category"];
            // This BusinessDescription column value is the one copied into each child below.
            string CategoryTitle = iColumnValues[(int)serviceConsts.ReadingCategoryFieldColumn.BusinessDescription];

            if (iInheritedBy.Count > 0)
            {
                // Each entry is a child's item ID as text, which int.Parse turns into the lookup
                // key.
                foreach (string iInheritedById in iInheritedBy.InheritedBy)
                {
                    SPListItem iInheritsItem = properties.List.Items.GetItemById(int.Parse(iInheritedById));
                    SPFieldMultiColumnValue iInheritsValues = (SPFieldMultiColumnValue)iInheritsItem["rau_x0020_Reading_x0020_Category"];
                    // The states are stored comma-separated; replacing each comma with ";#" lets
                    // the multi-column value split them, for example "a,b" becomes "a;#b", using
                    // the same column indexes as the reading category value.
                    SPFieldMultiColumnValue iStateValues = new SPFieldMultiColumnValue(iInheritsValues[(int)serviceConsts.ReadingCategoryFieldColumn.ColumnInheritanceStates].Replace(",", ";#"));

                    bool canInherit, isLocked, isOwnData;
                    // Only the state for the BusinessDescription column is checked, and only
                    // canInherit decides the copy; isLocked and isOwnData are not used here.
                    InheritanceResolution.GetColumnStates(iStateValues[(int)serviceConsts.ReadingCategoryFieldColumn.BusinessDescription], out canInherit, out isLocked, out isOwnData);
                    if (canInherit)
                    {
                        iInheritsValues[(int)serviceConsts.ReadingCategoryFieldColumn.BusinessDescription] = CategoryTitle;
                        iInheritsItem["rau_x0020_Reading_x0020_Category"] = iInheritsValues;
                        // Saved with Update rather than SystemUpdate, so it is recorded as a
                        // normal edit of the child.
                        iInheritsItem.Update();
                    }
                }
            }
            Diagnostics.TraceToDeveloper("--ItemUpdated()", 0, TraceSeverity.Medium, ref this.rauLogger, traceDetails);
        }

        /// <summary>
        /// Set the InheritedBy as appropriate to the ContentType of the inherited Reading Category.
        /// </summary>
        /// <param name="properties">Holds information about the current event.</param>
        private void SetInheritedBy(SPItemEventProperties properties)
        {
            // Where is it inherited from?
            if ((string)inherited[contentType.Id] == "Document Library reading category")
            {
                // A Document Library parent accepts Content Type children and Document children; a
                // Document child's entry is built from its Document column text together with the
                // item.
                switch ((string)properties.ListItem[contentType.Id])
                {
                    case "Content Type reading category":
                        this.inheritedBy.Add(new rcSelectedContentType(properties.ListItem));
                        break;
                    case "Document reading category":
                        this.inheritedBy.Add(new rcSelectedDocument(
                                new SPFieldMultiColumnValue(properties.ListItem["Document"].ToString()), properties.ListItem));
                        break;
                    default:
                        // An unsupported pair throws; ItemAdded logs the error, and ItemUpdating
                        // cancels the update.
                        throw new Exception("SNO ERROR rShadowListItem.ItemAdded() unknown child content type to inherited site Reading category?");
                }
            }
            else if ((string)inherited[contentType.Id] == "Site reading category")
            {
                // A Site parent accepts Document Library children and Content Type children only;
                // any other child type, including another Site, throws.
                switch ((string)properties.ListItem[contentType.Id])
                {
                    case "Document Library reading category":
                        this.inheritedBy.Add(new rcSelectedLibrary(properties.ListItem));
                        break;
                    case "Content Type reading category":
                        this.inheritedBy.Add(new rcSelectedContentType(properties.ListItem));
                        break;
                    default:
                        throw new Exception("SNO ERROR rShadowListItem.ItemAdded() unknown child content type to inherited site Reading category?");
                }
            }
            else if ((string)inherited[contentType.Id] == "Content Type reading category")
            {
                // A Content Type parent accepts Document Library, Site and Document children; here
                // a Document child's entry is built from the item alone.
                switch ((string)properties.ListItem[contentType.Id])
                {
                    case "Document Library reading category":
                        this.inheritedBy.Add(new rcSelectedLibrary(properties.ListItem));
                        break;
                    case "Site reading category":
                        this.inheritedBy.Add(new rcSelectedSite(properties.ListItem));
                        break;
                    case "Document reading category":
                        this.inheritedBy.Add(new rcSelectedDocument(properties.ListItem));
                        break;
                    default:
                        throw new Exception("SNO ERROR rShadowListItem.ItemAdded() unknown child content type to inherited site Reading category?");
                }
            }
            else
            {
                // Any parent type other than the three above throws, and the message reads the
                // parent's "Content Type" column.
                throw new Exception(string.Format("SNO ERROR ShadowListItem.ItemAdded() unrecognised content type inherited[\"Content Type\"] =  {0}",
                                                  inherited["Content Type"]));
            }
        }

        /// <summary>
        /// Needs inheritanceTree filled first; for example, a tree holding Site A with a current
        /// Library B gives "Site: A &gt; Library: B &gt; ", which is then cut to "Site: A &gt;
        /// Library: B".
        /// </summary>
        private void SetTitle(ref SPItemEventProperties properties)
        {
            // Build the Title from each of the items in the inheritance tree followed by the item itself
            string title = string.Empty;
            for (int index = 0; index < this.inheritanceTree.Count; index++)
            {
                SPListItem item = (SPListItem)this.inheritanceTree[index];
                // Items are added from index 0 upward, so each segment appears in tree order,
                // before the current item's own segment.
                SetTitleForItem(item, ref title);
            }

            SetTitleForItem(properties.ListItem, ref title);
            // Every segment ends with " > ", and the last three characters are cut, e.g. "Site: A >
            // Library: B > " becomes "Site: A > Library: B". If no segment was added, the title
            // is too short and Substring throws.
            properties.AfterProperties["Title"] = title.Substring(0, title.Length - 3);
        }

        /// <summary>
        /// Appends a "Kind: name &gt; " segment for one item; any content type not matched below
        /// adds nothing.
        /// </summary>
        private void SetTitleForItem(SPListItem item, ref string title)
        {
            SPField iContentType = item.Fields.GetFieldByInternalName("ContentType");

            switch ((string)item[iContentType.Id])
            {
                case "Document reading category":
                    SPFieldMultiColumnValue iDocumentDetails = (SPFieldMultiColumnValue)item["Document"];
                    // The first entry is split on "::", and the code uses part 0 as the document's
                    // item ID, part 1 as its list GUID and part 2 as its web GUID.
                    string[] iParentParts2 = iDocumentDetails[0].Split(new string[] { "::" }, StringSplitOptions.None);
                    // The web is opened from the item's site collection by GUID and disposed of
                    // once the document name is read.
                    SPWeb iParent2 = item.Web.Site.OpenWeb(new Guid(iParentParts2[2]));
                    SPList iParentList = iParent2.Lists[new Guid(iParentParts2[1])];
                    SPListItem iDocumentListItem = iParentList.GetItemById(int.Parse(iParentParts2[0]));
                    // The segment uses the document item's Name field.
                    title = title + string.Format("Document: {0} > ", iDocumentListItem["Name"]);
                    iParent2.Dispose();
                    break;
                case "Site reading category":
                    SPFieldMultiColumnValue iSiteDetails = (SPFieldMultiColumnValue)item["Site"];
                    // Part 0 of the first entry is used as the web GUID whose title forms the
                    // segment.
                    string[] iSiteParts = iSiteDetails[0].Split(new string[] { "::" }, StringSplitOptions.None);
                    SPWeb iSite = item.Web.Site.OpenWeb(new Guid(iSiteParts[0]));
                    title = title + string.Format("Site: {0} > ", iSite.Title);
                    iSite.Dispose();
                    break;
                case "Document Library reading category":
                    SPFieldMultiColumnValue iDocDetails = (SPFieldMultiColumnValue)item["Library"];
                    // Part 0 is used as the web GUID and part 1 as the library's list GUID.
                    string[] iWebParts = iDocDetails[0].Split(new string[] { "::" }, StringSplitOptions.None);
                    SPWeb iLibraryWeb = item.Web.Site.OpenWeb(new Guid(iWebParts[0]));
                    SPList iLibrary = iLibraryWeb.Lists[new Guid(iWebParts[1])];
                    // The segment uses the library's list title.
                    title = title + string.Format("Library: {0} > ", iLibrary.Title);
                    iLibraryWeb.Dispose();
                    break;
                case "Content Type reading category":
                    SPFieldMultiColumnValue iContentTypeDetails = (SPFieldMultiColumnValue)item[item.Fields.GetFieldByInternalName("Content_x0020_Type").Id];
                    // Part 0 is the content type ID, part 1 the web GUID, and part 2 a list GUID,
                    // which is empty for a site content type.
                    string[] iContentTypeParts = iContentTypeDetails[0].Split(new string[] { "::" }, StringSplitOptions.None);
                    using (SPWeb iContentTypeThisSite = item.Web.Site.OpenWeb(new Guid(iContentTypeParts[1])))
                    {
                        SPContentType iSelectedContentType = null;
                        SPContentTypeId iSelectedContentTypeId = new SPContentTypeId(iContentTypeParts[0]);
                        // An empty list GUID selects the web's content types; any other GUID
                        // selects that list's content types.
                        if (new Guid(iContentTypeParts[2]) == Guid.Empty)
                        {
                            // A site content type
                            using (SPWeb iContentTypeActualSite = item.ParentList.ParentWeb.Site.OpenWeb(new Guid(iContentTypeParts[1])))
                            {
                                // Looked up by ID in the web's content type collection.
                                iSelectedContentType = iContentTypeActualSite.ContentTypes[iSelectedContentTypeId];
                            }
                        }
                        else
                        {
                            // A list content type
                            SPList iList = iContentTypeThisSite.Lists[new Guid(iContentTypeParts[2])];
                            // Looked up by ID in the list's content types.
                            iSelectedContentType = iList.ContentTypes[iSelectedContentTypeId];
                        }
                        // The segment uses the selected content type's name.
                        title = title + string.Format("Content Type: {0} > ", iSelectedContentType.Name);
                    }
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Adds a weight for each item in the chain by its type and position, then one for the
        /// current item at position Count. For example, a Content Type item under a Site gives
        /// siteI[0] 63 plus contentTypeI[1] 45, which is 108; with no chain, the item's own
        /// position-0 weight is used.
        /// </summary>
        private void SetNotifyPriority(ref SPItemEventProperties properties)
        {
            int notifyPriority = 0;
            int index;

            // Add the priority of each Reading Category in the inheritance tree
            for (index = inheritanceTree.Count - 1; index > -1; index--)
            {
                // The loop runs from the last entry down to the first, so the order of the
                // additions does not change the sum.
                SPListItem item = (SPListItem)inheritanceTree[index];
                SPField iContentType = item.Fields.GetFieldByInternalName("ContentType");
                switch ((string)item[iContentType.Id])
                {
                    case "Document reading category":
                        // A Document entry's weight depends on the type of the entry before it,
                        // the one it inherits from; for example, a Document at index 2 under a
                        // Library adds docParentLibrary[2], 201.
                        SPListItem itemD = (SPListItem)inheritanceTree[index - 1];
                        SPField iContentTypeD = itemD.Fields.GetFieldByInternalName("ContentType");
                        switch ((string)itemD[iContentTypeD.Id])
                        {
                            case "Document Library reading category":
                                notifyPriority += docParentLibrary[index];
                                break;
                            case "Content Type reading category":
                                notifyPriority += docParentContentType[index];
                                break;
                            case "Site reading category":
                                notifyPriority += docParentSite[index];
                                break;
                        }
                        break;
                    case "Site reading category":
                        // Chain positions index the weight arrays directly; for example, a Site at
                        // index 0 adds 63.
                        notifyPriority += siteI[index];
                        break;
                    case "Content Type reading category":
                        notifyPriority += contentTypeI[index];
                        break;
                    case "Document Library reading category":
                        notifyPriority += libraryI[index];
                        break;

                    default:
                        break;
                }
            }

            // The current item sits one place after the last chain entry, so its weight is read at
            // index Count.
            if (inheritanceTree.Count > 0)
            {
                // Add the priority of the current item
                SPField iCurrentContentType = properties.ListItem.Fields.GetFieldByInternalName("ContentType");
                switch ((string)properties.ListItem[iCurrentContentType.Id])
                {
                    case "Document reading category":
                        // The last chain entry is the current Document's direct parent, and its
                        // type picks which docParent array applies.
                        SPListItem itemP = (SPListItem)inheritanceTree[inheritanceTree.Count - 1];
                        SPField iParentContentType = itemP.Fields.GetFieldByInternalName("ContentType");
                        switch ((string)itemP[iParentContentType.Id])
                        {
                            case "Document Library reading category":
                                // For example, with a chain of Site then Library, this adds
                                // docParentLibrary[2], 201, to the 63 and 52 from the loop, giving
                                // 316.
                                notifyPriority += docParentLibrary[inheritanceTree.Count];
                                break;
                            case "Content Type reading category":
                                notifyPriority += docParentContentType[inheritanceTree.Count];
                                break;
                            case "Site reading category":
                                notifyPriority += docParentSite[inheritanceTree.Count];
                                break;
                        }
                        break;
                    case "Site reading category":
                        notifyPriority += siteI[inheritanceTree.Count];
                        break;
                    case "Content Type reading category":
                        notifyPriority += contentTypeI[inheritanceTree.Count];
                        break;
                    case "Document Library reading category":
                        notifyPriority += libraryI[inheritanceTree.Count];
                        break;
                }
            }

            // A Document reading category with no chain matches no case here and gets a priority
            // of 0.
            if (inheritanceTree.Count == 0)
            {
                // No Inheritance
                SPField iContentTypes = properties.ListItem.Fields.GetFieldByInternalName("ContentType");
                switch ((string)properties.ListItem[iContentTypes.Id])
                {
                    case "Site reading category":
                        notifyPriority += siteI[0];
                        break;
                    case "Content Type reading category":
                        notifyPriority += contentTypeI[0];
                        break;
                    case "Document Library reading category":
                        notifyPriority += libraryI[0];
                        break;
                    default:
                        break;
                }
            }

            // The computed total is saved to rauNotifyPriority together with the rest of the
            // update.
            properties.AfterProperties["rauNotifyPriority"] = notifyPriority;
        }

        /// <summary>
        /// Fills rauLevel1 onward in chain order, followed by the current item; for example, two
        /// chain items fill rauLevel1 and rauLevel2, and the item itself fills rauLevel3, with
        /// rauLevel4 left as it is.
        /// </summary>
        private void SetLevel1234(ref SPItemEventProperties properties)
        {
            for (int index = 0; index < this.inheritanceTree.Count; index++)
            {
                properties.AfterProperties["rauLevel" + (index + 1).ToString()] = GetLevelText((SPListItem)this.inheritanceTree[index]);
            }

            // The current item follows the items it inherits
            if (this.inheritanceTree.Count > 0)
            {
                // The current item takes the level after the last chain item.
                properties.AfterProperties["rauLevel" + (this.inheritanceTree.Count + 1).ToString()] = GetLevelText(properties.ListItem);
            }

            if (this.inheritanceTree.Count == 0)
            {
                // With no chain the item is its own first level, and levels 2 to 4 are cleared so
                // no earlier chain text remains.
                properties.AfterProperties["rauLevel1"] = GetLevelText(properties.ListItem);
                properties.AfterProperties["rauLevel2"] = properties.AfterProperties["rauLevel3"] = properties.AfterProperties["rauLevel4"] = null;
            }
        }

        /// <summary>
        /// Construct a segmented Location visualisation in Level 1,2,3 and 4
        /// </summary>
        /// <param name="item">iListItem of shadow reading category in the inheritance chain - or current shadow reading category item</param>
        /// <returns>Location calculation to display</returns>
        private string GetLevelText(SPListItem item)
        {
            // Uses the second entry of the item's multi-column value, cut at the first " - " for
            // all types except Site; for example, "Reports - Finance" gives "Library: Reports".
            SPField iContentType = item.Fields.GetFieldByInternalName("ContentType");

            string level = string.Empty;
            switch ((string)item[iContentType.Id])
            {
                case "Site reading category":
                    SPFieldMultiColumnValue sVlookupResults = (SPFieldMultiColumnValue)item["Site"];
                    // The whole second entry of the Site value is used, with no cut.
                    level = string.Format("Site: {0}", sVlookupResults[1]);
                    break;
                case "Document Library reading category":
                    SPFieldMultiColumnValue dmcLibraryResults = (SPFieldMultiColumnValue)item["Library"];
                    level = string.Format("Library: {0}", dmcLibraryResults[1].Split(new string[] {" - "}, StringSplitOptions.None)[0]);
                    break;
                case "Document reading category":
                    SPFieldMultiColumnValue dmcDocumentResults = (SPFieldMultiColumnValue)item["Document"];
                    level = string.Format("Document: {0}", dmcDocumentResults[1].Split(new string[] { " - " }, StringSplitOptions.None)[0]);
                    break;
                case "Content Type reading category":
                    SPFieldMultiColumnValue csiContentTypeResults = (SPFieldMultiColumnValue)item[item.Fields.GetFieldByInternalName("Content_x0020_Type").Id];
                    level = string.Format("Content Type: {0}", csiContentTypeResults[1].Split(new string[] { " - " }, StringSplitOptions.None)[0]);
                    break;
            }

            // An item of any other content type gets an empty string.
            return level;
        }
        
        /// <summary>
        /// Gets the value of a column, preferring the value being changed
        /// </summary>
        /// <param name="columnName">The column to read</param>
        /// <param name="properties">The SPListItemEventProperties</param>
        /// <returns>The value of the column</returns>
        private object GetCurrentColumnValue(string columnName, SPItemEventProperties properties)
        {
            // A posted null is still returned when the column is listed among the changed
            // properties, so a cleared value is not replaced by the saved one.
            if (properties.AfterProperties[columnName] != null || properties.AfterProperties.ChangedProperties.ContainsKey(columnName))
            {
                return properties.AfterProperties[columnName];
            }
            else
            {
                // Falls back to the saved item when the request does not carry or change the
                // column.
                return properties.ListItem[columnName];
            }

        }

        private SPField GetInheritsFieldByContentTypeName(SPItemEventProperties properties, string contentTypeName)
        {
            SPField iInheritsField = null;
            // Switches on the item's own content type name, not on the contentTypeName argument,
            // and returns null for any name outside the four cases.
            switch (properties.ListItem.ContentType.Name)
            {
                case "Content Type reading category":
                    iInheritsField = properties.ListItem.Fields.GetFieldByInternalName(Consts.rauInheritsFieldTypeInternalName.rauInheritsContentType.ToString());
                    break;
                case "Document reading category":
                    iInheritsField = properties.ListItem.Fields.GetFieldByInternalName(Consts.rauInheritsFieldTypeInternalName.rauInheritsDocument.ToString());
                    break;
                case "Document Library reading category":
                    iInheritsField = properties.ListItem.Fields.GetFieldByInternalName(Consts.rauInheritsFieldTypeInternalName.rauInheritsLibrary.ToString());
                    break;
                case "Site reading category":
                    iInheritsField = properties.ListItem.Fields.GetFieldByInternalName(Consts.rauInheritsFieldTypeInternalName.rauInheritsSite.ToString());
                    break;
                default:
                    break;
            }
            return iInheritsField;
        }


        // Called by itemAdding, itemAdded, itemDeleting and itemUpdating
        private SPFieldMultiColumnValue GetInheritedColumnValue(SPItemEventProperties properties, string eventName)
        {
            // Stays null when no case matches, when the stored value is missing, or when reading
            // it fails.
            SPFieldMultiColumnValue iInheritedColumnValue = null;
            try
            {

                string contentType = "";
                // ItemAdded prefers the posted ContentType; ItemAdding returns null without one;
                // ItemDeleting and ItemUpdating use the saved item's type; any other name leaves
                // the empty string, so no case matches below.
                switch (eventName)
                {
                    case ("ItemAdded"):
                        if (properties.AfterProperties["ContentType"] == null)
                        {
                            contentType = properties.ListItem.ContentType.Name;
                        }
                        else
                        {
                            contentType = properties.AfterProperties["ContentType"].ToString();
                        }
                        break;
                    case ("ItemAdding"): // In ItemAdding we allow nulls as inherits and inherits type are allowed to be null
                        if (properties.AfterProperties["ContentType"] == null)
                        {
                            return null; // ItemAdding - nulls allowed
                        }
                        contentType = properties.AfterProperties["ContentType"].ToString();
                        break;
                    case ("ItemDeleting"):
                        contentType = properties.ListItem.ContentType.Name;
                        break;
                    case ("ItemUpdating"):
                        contentType = properties.ListItem.ContentType.Name;
                        break;
                }

                // Reads the saved item's Inherits column for ItemDeleting or when no ContentType
                // is posted, and otherwise the posted Inherits column for the item's type.
                switch (contentType)
                {
                    case "Content Type reading category":
                        if (eventName == "ItemDeleting" || properties.AfterProperties["ContentType"] == null)
                        {
                            SPField iContentType = properties.ListItem.Fields.GetFieldByInternalName(Consts.rauInheritsFieldTypeInternalName.rauInheritsContentType.ToString());
                            // A missing saved value makes ToString throw NullReferenceException,
                            // which the catch below turns into a null result.
                            iInheritedColumnValue = new SPFieldMultiColumnValue(properties.ListItem[iContentType.Id].ToString());
                        }
                        else
                        {
                            iInheritedColumnValue = new SPFieldMultiColumnValue(properties.AfterProperties[Consts.rauInheritsFieldTypeInternalName.rauInheritsContentType.ToString()].ToString());
                        }
                        break;
                    case "Document reading category":
                        if (eventName == "ItemDeleting" || properties.AfterProperties["ContentType"] == null)
                        {
                            SPField iDocument = properties.ListItem.Fields.GetFieldByInternalName(Consts.rauInheritsFieldTypeInternalName.rauInheritsDocument.ToString());
                            iInheritedColumnValue = new SPFieldMultiColumnValue(properties.ListItem[iDocument.Id].ToString());
                        }
                        else
                        {
                            iInheritedColumnValue = new SPFieldMultiColumnValue(properties.AfterProperties[Consts.rauInheritsFieldTypeInternalName.rauInheritsDocument.ToString()].ToString());
                        }
                        break;
                    case "Document Library reading category":
                        if (eventName == "ItemDeleting" || properties.AfterProperties["ContentType"] == null)
                        {
                            SPField iLibrary = properties.ListItem.Fields.GetFieldByInternalName(Consts.rauInheritsFieldTypeInternalName.rauInheritsLibrary.ToString());
                            iInheritedColumnValue = new SPFieldMultiColumnValue(properties.ListItem[iLibrary.Id].ToString());
                        }
                        else
                        {
                            iInheritedColumnValue = new SPFieldMultiColumnValue(properties.AfterProperties[Consts.rauInheritsFieldTypeInternalName.rauInheritsLibrary.ToString()].ToString());
                        }
                        break;
                    case "Site reading category":
                        if (eventName == "ItemDeleting" || properties.AfterProperties["ContentType"] == null)
                        {
                            SPField iSite = properties.ListItem.Fields.GetFieldByInternalName(Consts.rauInheritsFieldTypeInternalName.rauInheritsSite.ToString());
                            iInheritedColumnValue = new SPFieldMultiColumnValue(properties.ListItem[iSite.Id].ToString());
                        }
                        else
                        {
                            iInheritedColumnValue = new SPFieldMultiColumnValue(properties.AfterProperties[Consts.rauInheritsFieldTypeInternalName.rauInheritsSite.ToString()].ToString());
                        }
                        break;
                }
            }
            catch (NullReferenceException)
            {
                // No Inherits value - nothing is inherited
            }
            catch (Exception ex)
            {
                // Any other error cancels the event and logs it, but null is still returned and
                // the calling handler carries on.
                properties.Cancel = true;
                properties.ErrorMessage = string.Format("FATAL ERROR in {0} accessing Inherits column\n{1}\n{2}", eventName, ex.Message, ex.StackTrace);
                Diagnostics.LogToOperations(ex, properties.ErrorMessage, 5800, EventSeverity.ErrorCritical, ref this.rauLogger, traceDetails);
            }
            // Callers treat null, an empty value or an empty first entry as meaning no parent.
            return iInheritedColumnValue;
        }
    }
}
