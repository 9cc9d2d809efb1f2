/*
 * Describes one site chosen in a settings list by web title and id, with the web id alone as its
 * stored string. An instance is built from a live SPWeb or from a multi-column value whose first
 * part is reopened inside the settings list's site collection to read the current title.
 */
using Microsoft.SharePoint;
using System;

namespace Zenvera.Service.Helpers
{
    public class rcSelectedSite
    {
        public int ShadowListItemID { get; set; }
        public string WebTitle { get; set; }
        public Guid WebID { get; set; }

        public string ListItemValue { get; set; }

        public rcSelectedSite(SPWeb web)
        {
            WebTitle = web.Title;
            WebID = web.ID;
            ListItemValue = WebID.ToString();

            ShadowListItemID = -1;
        }
        public rcSelectedSite(SPListItem item)
        {
            SPFieldMultiColumnValue siteFieldValue = (SPFieldMultiColumnValue)item["Site"];

            InitClass(siteFieldValue, item.ParentList);
            ShadowListItemID = item.ID;
        }

        public rcSelectedSite(SPFieldMultiColumnValue shadowItemSelectFieldValue, SPList shadowList)
        {
            InitClass(shadowItemSelectFieldValue, shadowList);
        }


        private void InitClass(SPFieldMultiColumnValue shadowItemSelectFieldValue, SPList shadowList)
        {
            if (shadowItemSelectFieldValue != null)
            {
                string[] objects = shadowItemSelectFieldValue[0].Split(new string[] { "::" },
                    StringSplitOptions.None);

                // Only the text before the first "::" is read as the web id. The web opened here
                // is disposed when the block ends, after its title and id are copied.
                using (SPWeb web = shadowList.ParentWeb.Site.OpenWeb(new Guid(objects[0])))
                {
                    WebTitle = web.Title;
                    WebID = web.ID;

                    ListItemValue = WebID.ToString();

                    ShadowListItemID = -1;
                }
            }
        }
    }
}
