/*
 * Describes one content type chosen in a settings list: its id, name, group, parent id and owning
 * web, its library when it belongs to a list, and the "id::web::library" string stored for it. An
 * instance is built from a live SPContentType by looking up the content type that defines it, or
 * from that stored string, which InitClass parses and resolves by reopening the site by its id.
 * Instances sort by Name.
 */
using Microsoft.SharePoint;
using System;

namespace Zenvera.Service.Helpers
{
    public class rcSelectedContentType : IComparable<rcSelectedContentType>
    {
        #region public properties

        public int ShadowListItemID { get; set; }

        public string LibraryTitle { get; set; }
        public Guid LibraryID
        {
            get
            {
                return _LibraryID;
            }
            set
            {
                _LibraryID = value;
            }
        }

        public string WebTitle { get; set; }
        public Guid WebID { get; set; }

        public string Id { get; set; }
        public string Name { get; set; }
        public string Group { get; set; }
        public string ParentId { get; set; }


        public string ListItemValue { get; set; }

        #region IComparable<rcSelectedContentType> Members


        /// <summary>
        /// A null other sorts first, because this instance compares greater. A null Name on this
        /// instance throws.
        /// </summary>
        public int CompareTo(rcSelectedContentType other)
        {
            if (other == null)
            {
                return 1;
            }
            else
            {
                return Name.CompareTo(other.Name);
            }
        }
        #endregion
        #endregion

        #region private properties
        private Guid siteID;
        private Guid _LibraryID = default(Guid);
        #endregion
        #region constructors
        public rcSelectedContentType(SPContentType ct)
        {
            SPContentType ctDef = GetContentTypeDefinition(ct);
            // The ids match when the definition search fell back to ct itself. Only then are the
            // library fields taken from ct's list; otherwise LibraryID stays the empty Guid.
            if (ct.Id.CompareTo(ctDef.Id) == 0)
            {
                LibraryTitle = ct.ParentList.Title;
                LibraryID = ct.ParentList.ID;
            }

            WebTitle = ctDef.ParentWeb.Title;
            WebID = ctDef.ParentWeb.ID;

            siteID = ctDef.ParentWeb.Site.ID;

            Id = ctDef.Id.ToString();
            Name = ct.Name;
            Group = ctDef.Group;
            ParentId = ctDef.Parent.Id.ToString();
            ShadowListItemID = -1;

            // Uses the same three-part order that InitClass splits. An empty LibraryID written
            // here makes InitClass later resolve the id against the web rather than a list.
            ListItemValue =
            string.Format("{0}::{1}::{2}", Id, WebID.ToString(), LibraryID.ToString());     
        }

        public rcSelectedContentType(SPListItem item)
        {
            siteID = item.ParentList.ParentWeb.Site.ID;
            // The item's Content_x0020_Type field must hold a multi-column value. siteID is set
            // before InitClass because InitClass opens the site by it.
            SPFieldMultiColumnValue shadowItemSelectFieldValue =
                (SPFieldMultiColumnValue)item[item.Fields.GetFieldByInternalName("Content_x0020_Type").Id];

            InitClass(shadowItemSelectFieldValue);

            ShadowListItemID = item.ID;
        }

        public rcSelectedContentType(SPFieldMultiColumnValue shadowItemSelectFieldValue, SPSite site)
        {
            siteID = site.ID;
            InitClass(shadowItemSelectFieldValue);
        }

        /// <summary>
        /// Gets the topmost (not OOTB) content type definition of content type; handling site templates
        /// </summary>
        /// <remarks>
        /// The recursion loop is initial lightweight as iterates through site content types - heavyweight lookup of advanced content type happens once. 
        /// </remarks>
        private SPContentType GetContentTypeDefinition(SPContentType contentType, SPWeb ctWeb = null)
        {
            if (ctWeb == null)
            {
                ctWeb = contentType.ParentWeb;
            }
            
            SPContentTypeId ctDefinesThis = default(SPContentTypeId);

            // Only a web content type with the parent's id, and whose id text is longer than six
            // characters, is accepted. Otherwise ctDefinesThis stays the default and the search
            // moves on.
            if (ctWeb.ContentTypes.Count > 0)
            {
                SPContentType ctDefinition = ctWeb.ContentTypes[contentType.Parent.Id];


                if (ctDefinition != null)
                {

                    if (ctDefinition.Id.ToString().Length > 6)
                    {
                        ctDefinesThis = ctDefinition.Id;
                    }
                }

            }

            // If nothing was accepted in this web, the search climbs to the parent web and
            // repeats; at the root web it returns contentType itself. For example, with a parent
            // defined only at the root, the call for a sub-web misses and the next call returns
            // the root's copy.
            if (ctDefinesThis.CompareTo(default(SPContentTypeId)) == 0)
            {
                if (ctWeb.ParentWeb == null)
                {
                    return contentType;
                }
                else
                {
                    return GetContentTypeDefinition(contentType, ctWeb.ParentWeb);
                }
            }
            else
            {
                return ctWeb.ContentTypes[ctDefinesThis];
            }
        }
        #endregion
        private void InitClass(SPFieldMultiColumnValue shadowItemSelectFieldValue)
        {
            if (shadowItemSelectFieldValue != null)
            {
                // objects holds the content type id, the web id and the list id, in that order.
                // Fewer than three parts makes the indexing below throw.
                string[] objects = shadowItemSelectFieldValue[0].Split(new string[] { "::" },
                    StringSplitOptions.None);
              
                using (SPSite site = new SPSite(siteID))
                {
                    using (SPWeb web = site.OpenWeb(new Guid(objects[1])))
                    {
                        SPContentType ct = null;
                        // An empty Guid in the third part marks a web-level content type. Any
                        // other value names the list whose content type is read and whose title
                        // and id fill the library fields.
                        if (new Guid(objects[2]) == default (Guid))
                        {
                            ct = web.ContentTypes[new SPContentTypeId(objects[0])];
                        }
                        else
                        {
                            SPList list = web.Lists[new Guid(objects[2])];
                            ct = list.ContentTypes[new SPContentTypeId(objects[0])];
                            LibraryTitle = list.Title;
                            LibraryID = list.ID;
                        }

                        WebTitle = web.Title;
                        WebID = web.ID;

                        Id = ct.Id.ToString();
                        Name = ct.Name;
                        Group = ct.Group;
                        ParentId = ct.Parent.Id.ToString();
                        ShadowListItemID = -1;

                        ListItemValue =
                            shadowItemSelectFieldValue[0];
                    }
                }
            }
        }
        /// <summary>
        /// Needs SPContext.Current. WebID and LibraryID must name a web and a list inside the
        /// current site collection. The list's web is opened for it and stays open: the caller
        /// disposes list.ParentWeb.
        /// </summary>
        public SPList GetList()
        {
            SPSite site = SPContext.Current.Site;
            SPWeb web = site.OpenWeb(WebID);
            return web.Lists[LibraryID];
        }
    }
}
