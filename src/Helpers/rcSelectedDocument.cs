/*
 * Describes one document chosen in a settings list by its file item id, library and web, plus the
 * "item::library::web" string stored for it. An instance is built from the document's own list
 * item, from ids read off a settings item, or by parsing the stored string. Parsing fills only the
 * ids and leaves the titles and FileName unset. Instances sort by FileName.
 */
using Microsoft.SharePoint;
using System;
using System.Linq;

namespace Zenvera.Service.Helpers
{
    public class rcSelectedDocument : IComparable<rcSelectedDocument>
    {
        public string FileName { get; set; }
        public int FileItemID { get; set; }
        public string LibraryTitle { get; set; }
        public Guid LibraryID { get; set; }
        public string WebTitle { get; set; }
        public Guid WebID { get; set; }
        public string ListItemValue { get; set; }
        public int ShadowListItemID { get; set; }
        #region IComparable<rcSelectedDocument> Members
        public int CompareTo(rcSelectedDocument other)
        {
            if (other == null)
            {
                return 1;
            }
            else
            {
                return FileName.CompareTo(other.FileName);
            }
        }
        #endregion
        #region constructors

        public rcSelectedDocument(SPListItem item)
        {
            // item["Name"] must be non-null. In this constructor ShadowListItemID gets the same id
            // as FileItemID.
            FileName = item["Name"].ToString();
                
            FileItemID = item.ID;
            LibraryTitle = item.ParentList.Title;
            LibraryID = item.ParentList.ID;
            WebTitle = item.ParentList.ParentWeb.Title;
            WebID = item.ParentList.ParentWeb.ID;
            ShadowListItemID = item.ID;

            // The parts run item, library, web, the order initClass reads back. This differs from
            // the content type string, which has the web before the library.
            ListItemValue =
                string.Format("{0}::{1}::{2}", FileItemID.ToString(), LibraryID.ToString(),
                WebID.ToString());
        }
        public rcSelectedDocument(SPListItem shadowListItem, SPWeb web, string webID, string listID, string itemID, string name)
        {
            SPWeb currentWeb = web;
            // The ids are compared as upper-cased text, so a difference only in the letter case of
            // webID does not open another web.
            if (web.ID.ToString().ToUpper() != webID.ToUpper())
            {
                currentWeb = web.Site.OpenWeb(new Guid(webID));
            }

            SPList lst = currentWeb.Lists[new Guid(listID)];

            FileName = name;
            // itemID must be a decimal integer, since Int32.Parse throws on anything else.
            FileItemID = Int32.Parse(itemID);
            LibraryTitle = lst.Title;
            LibraryID = lst.ID;
            WebTitle = currentWeb.Title;
            WebID = currentWeb.ID;
            ShadowListItemID = shadowListItem.ID;

            ListItemValue =
                string.Format("{0}::{1}::{2}", FileItemID.ToString(), LibraryID.ToString(),
                WebID.ToString());

            // A web opened here is disposed; the web passed in stays the caller's.
            if (currentWeb != web)
            {
                currentWeb.Dispose();
            }
        }

        public rcSelectedDocument(SPFieldMultiColumnValue shadowItemSelectFieldValue,
            SPListItem item)
        {
            initClass(shadowItemSelectFieldValue);
            // Set after initClass, which sets it to -1 when the string parses.
            ShadowListItemID = item.ID;
        }

        public rcSelectedDocument(SPFieldMultiColumnValue shadowItemSelectFieldValue)
        {
            initClass(shadowItemSelectFieldValue);
        }
        #endregion
        private void initClass(SPFieldMultiColumnValue shadowItemSelectFieldValue)
        {
            if (shadowItemSelectFieldValue != null)
            {
                string[] objects = shadowItemSelectFieldValue[0].Split(new string[] { "::" },
                    StringSplitOptions.None);
                // Two or more parts count as a stored selection, though index 2 is read, so two
                // parts throw. A single part leaves FileItemID at -1 and ListItemValue null.
                if (objects.Length > 1)
                {
                    // web library options derived from library dropdown selection.
                    FileItemID = Int32.Parse(objects[0]);
                    LibraryID = new Guid(objects[1]);
                    WebID = new Guid(objects[2]);
                    ShadowListItemID = -1;

                    ListItemValue =
                        shadowItemSelectFieldValue[0];
                }
                else
                {
                    FileItemID = -1;
                }
            }
        }
    }
}
