using Zenvera.Service.Helpers;
using Microsoft.SharePoint;
using System;
using System.Linq;
using Microsoft.SharePoint.Utilities;

namespace Zenvera.Service.TimerJobs
{
    /// <summary>
    /// Picks the reading-category rule in the shadow list that applies to a notification item, and
    /// returns the resolved states and inherited values through the ref parameters.
    /// </summary>
    internal static class LocateReadingCategory
    {
        /// <summary>
        /// Find the shadow list entries whose target documents, libraries and sites are targeted at the notification item.
        /// </summary>
        /// <param name="shadowList">Latest shadow list containing new and up to date reading category items.</param>
        /// <param name="targetitem">Notification item to match targeted at</param>
        /// <param name="targetReadingCategoryColumnStates">Effective inherited reading category state</param>
        /// <param name="targetInheritedColumnValues">Effective inherited reading category content values</param>
        internal static SPListItem IsDocumentTargeted(SPList shadowList, SPListItem targetitem, ref SPFieldMultiColumnValue targetReadingCategoryColumnStates, ref SPFieldMultiColumnValue targetInheritedColumnValues)
        {

            //Query for all reading categories potentially in scope of this target item, ordered by notify priority
            //Inherited rows have a value for Inherits 
            SPQuery query;
            query = new SPQuery();
            // ListItemValue is the form in which a content type is stored in the
            // Content_x0020_Type column, so it can be used as a query prefix.
            rcSelectedContentType ctFieldValue = new rcSelectedContentType(targetitem.ContentType);
            // A row is returned when its Document column starts with this exact item, or when
            // Selects_x0020_Documents is true and its content type, library or site column starts
            // with the item's context. The keys are ordered differently: item 7 in list L of web W
            // gives ";#7::L::W;#" for Document but ";#W::L" for Library. Rows come back highest
            // rauNotifyPriority first.
            query.Query = string.Format("<Where>" +
                                            "<Or>" +
                                                "<BeginsWith>" +
                                                    "<FieldRef Name='Document' />" +
                                                    "<Value Type='Text'>{0}</Value>" +
                                                "</BeginsWith>" +                                                
                                                "<And>" +
                                                    "<Eq>" +
                                                        "<FieldRef Name='Selects_x0020_Documents' />" +
                                                        "<Value Type='Boolean'>1</Value>" +
                                                    "</Eq>" +
                                                    "<Or>" +
                                                         "<BeginsWith>" +
                                                             "<FieldRef Name='Content_x0020_Type' />" +
                                                             "<Value Type='Text'>{1}</Value>" +
                                                         "</BeginsWith>" +
                                                         "<Or>" +
                                                             "<BeginsWith>" +
                                                                "<FieldRef Name='Library' />" +
                                                                "<Value Type='Text'>{2}</Value>" +
                                                             "</BeginsWith>" +
                                                             "<BeginsWith>" +
                                                                "<FieldRef Name='Site' />" +
                                                                "<Value Type='Text'>{3}</Value>" +
                                                             "</BeginsWith>" +
                                                        "</Or>" +
                                                    "</Or>" +
                                                "</And>" +
                                            "</Or>" +
                                        "</Where>" +
                                        "<OrderBy><FieldRef Name='rauNotifyPriority' Ascending='False' /></OrderBy>",
                                        string.Format(";#{0}::{1}::{2};#",targetitem.ID.ToString(), targetitem.ParentList.ID.ToString(),targetitem.ParentList.ParentWeb.ID.ToString()),
                                        string.Format(";#{0};#",ctFieldValue.ListItemValue),
                                        string.Format(";#{0}::{1}",targetitem.ParentList.ParentWeb.ID.ToString(), targetitem.ParentList.ID.ToString()),
                                        string.Format(";#{0}", targetitem.ParentList.ParentWeb.ID.ToString())
                                        );

            SPListItemCollection shadowListItems = shadowList.GetItems(query);

            // With no candidate rows, null is returned and both ref values are left as the caller
            // passed them.
            if (shadowListItems.Count == 0) return null;

            // Context sensitive shadowing. A given document can match multiple shadows.
            int zenveraContextShadowItem = -1;

            // Rows are tested in priority order, and the break below stops at the first qualifying
            // one. The highest-priority applicable rule therefore wins, whatever its kind.
            for (int i=0; i<shadowListItems.Count; i++)
            {
                SPListItem shadowListItem = shadowListItems[i];

                string contentTypeId = shadowListItem.ContentTypeId.ToString();

                // The kind of shadow row is known only by its content type id prefix. StartsWith
                // also accepts content types derived from these ids.
                if (contentTypeId.StartsWith("0x01002A56619FB0899C4D829B03550DC5323C00C0055CC9C47E44489C3E0C96A634523E"))
                {
                    //Direct shadow. Completely overrides all others
                    zenveraContextShadowItem = i;
                }
                else if (contentTypeId.StartsWith("0x01002A56619FB0899C4D829B03550DC5323C00F033C74BDB62D340A437C8B2598E08D4") || contentTypeId.StartsWith("0x01002A56619FB0899C4D829B03550DC5323C0054DFC9C4B80CF441866956F8F81DF88E"))
                {
                    //Context is content type or library. We need to check whether the item inherits from us or not

                    //Inheritance check. If the shadow we have found does inherit from a "parent", we need to check that the item really does inherit from it.
                    if (shadowListItem["Inherits"] != null)
                    {
                        // Inherits is stored as a number, so it is cast through double to int. If
                        // the inherited row does not apply to this item, this row is skipped and
                        // the loop moves on to the next, lower-priority row.
                        if (AppliesToTargetItem((int)(double)shadowListItem["Inherits"], shadowList, targetitem))
                        {
                            zenveraContextShadowItem = i;
                        }
                    }
                    else
                    {
                        // No inheritance. Simple context-sensitive shadow on ContentType or Document Library
                        zenveraContextShadowItem = i;
                    }
                }
                else if (contentTypeId.StartsWith("0x01002A56619FB0899C4D829B03550DC5323C00D4BECD36C15FA143A094EF5573045558"))
                {
                    // Simple context-sensitive shadow on Site only
                    zenveraContextShadowItem = i;
                }
                else
                {
                    // A row of any other content type aborts the whole match instead of being
                    // skipped.
                    throw new NotImplementedException("STOP! IsDocumenttargeted() unexpected content type in shadow list item ");
                }

                // We are done if we found an exact shadow string match
                if (zenveraContextShadowItem > -1) break;
            }

            // If we didn't find one then we should bail because we can't notify this message.
            if (zenveraContextShadowItem == -1) return null;

            // From here on, zenveraContextShadowItem is a valid index into shadowListItems.
            SPListItem matchingShadowItem = shadowListItems[zenveraContextShadowItem];

            // Return the effective state, we will overwrite the Library, Content Type and Document given explicitly by the user because they were used to match this shadow instance. If its inherited then the effective state is used.
            targetReadingCategoryColumnStates = InheritanceResolution.GetReadingCategoryColumnStates((SPFieldMultiColumnValue)matchingShadowItem["rau_x0020_Reading_x0020_Category"]);

            // Return the inherited column data
            // This value will be populated by recursive calls to Inherits
            targetInheritedColumnValues = new SPFieldMultiColumnValue(Enum.GetNames(typeof(serviceConsts.ReadingCategoryFieldColumn)).Length);

            if (matchingShadowItem["Inherits"] != null)
            {
                // Resolve anything it inherits and assign these transitively to the states and inherited column values for this rule
                double shadowItemIdAsNumber;
                // The inherited id is passed on as text, and the depth count starts at 0.
                if (double.TryParse(((double)matchingShadowItem["Inherits"]).ToString(), out shadowItemIdAsNumber)) // Can't cast straight to SPList item as it may contain a value of "-1"!
                {
                   // matchingShadowItem is passed by ref, so the item returned is whatever
                   // ResolveInheritance leaves in it.
                   InheritanceResolution.ResolveInheritance(0,ref matchingShadowItem,shadowItemIdAsNumber.ToString(),ref targetReadingCategoryColumnStates,ref targetInheritedColumnValues);
                }
            }

            return matchingShadowItem;
        }

        /// <summary>
        /// Recursively check that a shadow item resolves to a target item
        /// </summary>
        /// <param name="itemId">Shadow item to test against</param>
        /// <param name="shadowList">Latest shadow list containing new and up to date reading category items.</param>
        /// <param name="targetItem">The target item attempting to inherit from context shadows</param>
        private static bool AppliesToTargetItem(int itemId, SPList shadowList, SPListItem targetItem)
        {

            bool inheritsFrom = false;
            // Each recursion level fetches the inherited row by its id from the same shadow list.
            SPListItem item = shadowList.Items.GetItemById(itemId);

            string contentTypeId = item.ContentTypeId.ToString();

            // A content-type row applies only when the item's content type matches exactly. It
            // then keeps following its own Inherits chain until a row without Inherits is reached.
            if (contentTypeId.StartsWith("0x01002A56619FB0899C4D829B03550DC5323C00F033C74BDB62D340A437C8B2598E08D4"))
            {

                //Must be defined at Content Type context level, there is no lookup here since its a Content Type so we can read the column data straight from all columns to see if the content type we are inheriting from is the content type of the item...
                rcSelectedContentType columnDataContentType = new rcSelectedContentType((SPFieldMultiColumnValue)item["Content_x0020_Type"], targetItem.ParentList.ParentWeb.Site);

                // This is an exact string comparison, so the item's content type must be this one,
                // not a child of it.
                if (columnDataContentType.Id.Equals(targetItem.ContentTypeId.ToString()))
                {
                    // We have reached the end of any inheritance so we are done.
                    if (item["Inherits"] == null)
                    {
                        inheritsFrom = true;
                    }
                    else
                    {
                        // treat Inherits as number
                        inheritsFrom = AppliesToTargetItem((int)(double)item["Inherits"], shadowList, targetItem);
                    }
                }
            }
                else if (contentTypeId.StartsWith("0x01002A56619FB0899C4D829B03550DC5323C0054DFC9C4B80CF441866956F8F81DF88E"))
                {
                    //Must be defined at document library level
                    rcSelectedLibrary columnDataLibrary = new rcSelectedLibrary((SPFieldMultiColumnValue)item["Library"]);

                    // A library row ends the chain. It applies only when it names the item's own
                    // list.
                    if (columnDataLibrary.LibraryID.Equals(targetItem.ParentList.ID))
                    {
                        inheritsFrom = true;
                        // The Inherits column is not evaluated for a library
                    }
                }
                else if (contentTypeId.StartsWith("0x01002A56619FB0899C4D829B03550DC5323C00D4BECD36C15FA143A094EF5573045558"))
                {
                    //Must be defined at site level
                    rcSelectedSite columnDataSite = new rcSelectedSite((SPFieldMultiColumnValue)item["Site"],shadowList);

                    // A site row ends the chain. It applies only when it names the web that holds
                    // the item's list.
                    if (columnDataSite.WebID.Equals(targetItem.ParentList.ParentWeb.ID))
                    {
                        inheritsFrom = true;
                        // There can be no inheritance from a Site so we don't evaluate the Inherits column
                    }

                }
                else
                {
                    // An unknown row type throws here instead of being treated as not applying.
                    throw new NotImplementedException("STOP! AppliesToTargetItem() unexpected content type in inherited shadow list item ");
                }

            // This is false when the row's context is not the item's, or when a content-type chain
            // fails further down.
            return inheritsFrom;

        }


    }


}
