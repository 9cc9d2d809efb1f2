/*
 * Describes one library chosen in a settings list by web id, library id and the two titles, plus
 * the "web::library" string stored for it. Both constructors read a two-part multi-column value:
 * the first part holds the ids and the second the display text "LibraryTitle - WebTitle".
 * Instances sort by LibraryTitle.
 */
using Microsoft.SharePoint;
using System;
using System.Linq;

namespace Zenvera.Service.Helpers
{
    public class rcSelectedLibrary: IComparable<rcSelectedLibrary>
    {
        public int ShadowListItemID { get; set; }
        public string LibraryTitle { get; set; }
        public Guid LibraryID { get; set; }
        public string WebTitle { get; set; }
        public Guid WebID { get; set; }

        public string ListItemValue { get; set; }


        #region IComparable<rcSelectedLibrary> Members


        public int CompareTo(rcSelectedLibrary other)
        {
            if (other == null)
            {
                return 1;
            }
            else
            {
                return LibraryTitle.CompareTo(other.LibraryTitle);
            }
        }
        #endregion
        public rcSelectedLibrary(SPListItem item)
        {
            SPFieldMultiColumnValue libFieldValue = (SPFieldMultiColumnValue)item["Library"];
            // Example: parts "w::l" and "Policies - Intranet", with w and l as Guid text, give
            // WebID w, LibraryID l, LibraryTitle Policies and WebTitle Intranet. If the title text
            // is "Policies - HR - Intranet", WebTitle becomes HR.
            string[] nvpWebLibrary = libFieldValue[0].Split(new string[] {"::"}, StringSplitOptions.None);
            string[] nvpWebandLibrary = libFieldValue[1].Split(new string[] {" - "}, StringSplitOptions.None);

            ShadowListItemID = item.ID;
            LibraryTitle = nvpWebandLibrary[0];
            LibraryID = new Guid(nvpWebLibrary[1]);
            WebTitle = nvpWebandLibrary[1];
            WebID = new Guid(nvpWebLibrary[0]);

            ListItemValue =
                string.Format("{0}::{1}", WebID.ToString(), LibraryID.ToString());
        }

        public rcSelectedLibrary(SPFieldMultiColumnValue shadowItemSelectFieldValue)
        {
            if (shadowItemSelectFieldValue != null)
            {
                // 0 = ID; 1 == LibraryTitle - WebTitle
                string[] objects = shadowItemSelectFieldValue[0].Split(new string[] { "::" },
                    StringSplitOptions.None);
                string str = shadowItemSelectFieldValue[1];
                string[] webAndLibrary = str.Split(new string[] { " - " },
                    StringSplitOptions.None);

                // A single id part is taken as no selection, so only ShadowListItemID is set to -1
                // and the ids stay empty. The title split above has already run, so the second
                // part must still be present.
                if (objects.Length > 1)
                {
                    // web library options derived from library dropdown selection.
                    LibraryTitle = webAndLibrary[0];
                    LibraryID = new Guid(objects[1]);
                    WebTitle = webAndLibrary[1];
                    WebID = new Guid(objects[0]);

                    ListItemValue =
                        shadowItemSelectFieldValue[0];

                }
                else
                {
                    ShadowListItemID = -1;
                }
            }
        }
    }
}
