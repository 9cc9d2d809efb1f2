/*
 * Keeps the set of ids that inherit from one reading-category list item. The ids are stored in the
 * item's "rau_inheritedBy" property as a comma list, where "-1" means none. The constructor picks,
 * by content type name, which of three dictionaries to load, and only that one is ever non-null.
 * The private add, remove and serialise helpers find it by testing the three in a fixed order.
 * Callers add or remove ids, then call Update to write the list and a 0/1 "Inherited By" flag back
 * to the item.
 */
using System;
using System.Collections.Generic;
using Microsoft.SharePoint;

namespace Zenvera.Service.Helpers
{
    public class rauInheritedBy
    {
        /// <summary>
        /// Set once from the constructor's item; Count, InheritedBy and Contains all switch on it.
        /// </summary>
        string inheritedContentTypeName;
        string _inheritedBy = string.Empty;

        /// <summary>
        /// The two categories that load no dictionary report 0, and the three that do report the
        /// number of ids held. Any other name never gets here, because the constructor throws
        /// first.
        /// </summary>
        public int Count
        {
            get
            {
                switch (inheritedContentTypeName)
                {
                    case "Email templates reading category": return 0;
                    case "Document reading category": return 0;
                    case "Content Type reading category": return contentTypeInheritedBy.Count;
                    case "Document Library reading category": return libraryInheritedBy.Count;
                    case "Site reading category": return webInheritedBy.Count;
                }

                throw new Exception("rauInheritedBy unsuported content type :" + inheritedContentTypeName);


            }
            set { }
        }
        /// <summary>
        /// Unlike Count, the email-template and document categories throw here instead of giving an
        /// empty array.
        /// </summary>
        public string[] InheritedBy
        {
            get
            {
                switch (inheritedContentTypeName)
                {
                    case "Content Type reading category": return GetInheritedBy(contentTypeInheritedBy);
                    case "Document Library reading category": return GetInheritedBy(libraryInheritedBy);
                    case "Site reading category": return GetInheritedBy(webInheritedBy);

                }

                throw new Exception("rauInheritedBy unsuported content type :" + inheritedContentTypeName);
            }
            set { }
        }



        /// <summary>
        /// Copies only the keys, since every stored value is null; the order follows the
        /// dictionary's enumeration.
        /// </summary>
        private string[] GetInheritedBy(Dictionary<string, string> dictInheritedBy)
        {
            List<string> listInheritedBy = new List<string>(dictInheritedBy.Count);

            foreach (var obj in dictInheritedBy)
            {
                listInheritedBy.Add(obj.Key);
            }

            return listInheritedBy.ToArray();
        }


        /// <summary>
        /// Only the three inheriting categories load a dictionary. Email-template and document
        /// items get none, so Add, the id removal in Remove, and Update later throw for them.
        /// </summary>
        public rauInheritedBy(SPListItem inheritedItem)
        {
            inheritedContentTypeName = inheritedItem.ContentType.Name;
            // Must be set before GetInheritance, which reads this item's property bag.
            inheritingItem = inheritedItem;

            switch (inheritedContentTypeName)
            {
                case "Email templates reading category": break;
                case "Document reading category": break;
                case "Content Type reading category": GetInheritance(ref contentTypeInheritedBy); break;
                case "Document Library reading category": GetInheritance(ref libraryInheritedBy); break;
                case "Site reading category": GetInheritance(ref webInheritedBy); break;
                default:
                    throw new Exception("rauInheritedBy Add(SPListItem inheritedItem) unsuported content type :" + inheritedContentTypeName);
            }
        }


        /// <summary>
        /// Each overload keys the set by the selected object's ShadowListItemID as text;
        /// Dictionary.Add throws if that id is already held.
        /// </summary>
        public void Add(rcSelectedDocument selectedDocument)
        {
            AddToInheritedBy(selectedDocument.ShadowListItemID.ToString());
        }

        public void Add(rcSelectedLibrary selectedLibrary)
        {
            AddToInheritedBy(selectedLibrary.ShadowListItemID.ToString());
        }

        public void Add(rcSelectedContentType selectedContentType)
        {
            AddToInheritedBy(selectedContentType.ShadowListItemID.ToString());
        }

        public void Add(rcSelectedSite selectedSite)
        {
            AddToInheritedBy(selectedSite.ShadowListItemID.ToString());
        }


        public void Remove(SPListItem shadowListReadingCategoryItem)
        {
            // The removed item's type picks the id to remove; the stored content type name stays
            // the inherited item's, which Count, InheritedBy and Contains switch on.
            string removedContentTypeName = shadowListReadingCategoryItem.ContentType.Name;

            // The three inheriting categories remove the item's own ID, while a document item is
            // wrapped to read its ShadowListItemID. Removing an id that is not held does nothing,
            // because Dictionary.Remove just returns false.
            switch (removedContentTypeName)
            {
                case "Content Type reading category": RemoveFromInheritedBy(shadowListReadingCategoryItem.ID.ToString()); break;
                case "Document Library reading category": RemoveFromInheritedBy(shadowListReadingCategoryItem.ID.ToString()); break;
                case "Site reading category": RemoveFromInheritedBy(shadowListReadingCategoryItem.ID.ToString()); break;
                case "Document reading category":
                    rcSelectedDocument selectedDoc = new rcSelectedDocument(shadowListReadingCategoryItem);
                    RemoveFromInheritedBy(selectedDoc.ShadowListItemID.ToString());
                    break;
                default:
                    throw new Exception("rauInheritedBy unsuported content type :" + removedContentTypeName);
            }
        }

        private string GetInheritedByPropertyValue()
        {
            // Starts from the "-1" sentinel, so an empty set serialises as "-1".
            string InheritedBy = "-1";
            Dictionary<string, string> accessDict = null;

            // Same library, content type, web order as AddToInheritedBy and RemoveFromInheritedBy;
            // with one initialised dictionary this just finds it.
            if (libraryInheritedBy != null) accessDict = libraryInheritedBy;
            else if (contentTypeInheritedBy != null) accessDict = contentTypeInheritedBy;
            else if (webInheritedBy != null) accessDict = webInheritedBy;

            if (accessDict == null)
                throw new Exception("SNO GetInheritedByPropertyValue() didnt find an initialised inheritedBy Dictionary?");

            foreach (KeyValuePair<string, string> keyValue in accessDict)
            {
                if (keyValue.Key != "-1")
                    InheritedBy += keyValue.Key + ",";
            }

            // Cuts the leading "-1" and the trailing comma. Ids 5 and 7 build "-15,7,", of length
            // 6, and Substring(2, 3) gives "5,7". With no ids the length is 2, so "-1" is
            // returned.
            if (InheritedBy.Length > 2)
                InheritedBy = InheritedBy.Substring(2, InheritedBy.Length - 3);

            return InheritedBy;
        }

        /// <summary>
        /// Throws for email-template and document items, whose constructor initialised no
        /// dictionary.
        /// </summary>
        private void AddToInheritedBy(string ID)
        {
            if (libraryInheritedBy != null)
            {
                libraryInheritedBy.Add(ID, null);
                return;
            }

            if (contentTypeInheritedBy != null)
            {
                contentTypeInheritedBy.Add(ID, null);
                return;
            }

            if (webInheritedBy != null)
            {
                webInheritedBy.Add(ID, null);
                return;
            }

            throw new Exception("SNO AddToInheritedBy() didnt find an initialised inheritedBy Dictionary?");
        }

        private void RemoveFromInheritedBy(string ID)
        {
            if (libraryInheritedBy != null)
            {
                libraryInheritedBy.Remove(ID);
                return;
            }

            if (contentTypeInheritedBy != null)
            {
                contentTypeInheritedBy.Remove(ID);
                return;
            }

            if (webInheritedBy != null)
            {
                webInheritedBy.Remove(ID);
                return;
            }

            throw new Exception("SNO RemoveFromInheritedBy() didnt find an initialised inheritedBy Dictionary?");
        }

        /// <summary>
        /// A "-1" value sets the flag column to 0 and any id sets it to 1. SystemUpdate(false)
        /// saves the item without adding a new version.
        /// </summary>
        public void Update()
        {
            string InheritedBy = GetInheritedByPropertyValue();

            inheritingItem.Properties["rau_inheritedBy"] = InheritedBy;
            inheritingItem["Inherited By"] = InheritedBy == "-1" ? 0 : 1;
            inheritingItem.SystemUpdate(false);
        }

        /// <summary>
        /// The content type category throws NotImplementedException, and the email-template and
        /// document categories reach the generic exception.
        /// </summary>
        public bool Contains(string Id)
        {
            switch (inheritedContentTypeName)
            {
                case "Content Type reading category": throw new NotImplementedException("rauInheritedBy");
                case "Document Library reading category": return libraryInheritedBy.ContainsKey(Id);
                case "Site reading category": return webInheritedBy.ContainsKey(Id);
            }

            throw new Exception("rauInheritedBy unsuported content type :" + inheritedContentTypeName);
        }

        /// <summary>
        /// Passed by ref so the chosen field itself receives the new dictionary. Empty pieces are
        /// dropped and "-1" tokens skipped, so the sentinel never becomes an id; a repeated id
        /// throws on Add.
        /// </summary>
        private void GetInheritance(ref Dictionary<string, string> inherited)
        {
            if (inheritingItem.Properties.ContainsKey("rau_inheritedBy"))
            {
                string[] inheritedByTokens = inheritingItem.Properties["rau_inheritedBy"].ToString().Split(new string[] { "," }, StringSplitOptions.RemoveEmptyEntries);
                inherited = new Dictionary<string, string>(inheritedByTokens.Length + 1);
                foreach (string token in inheritedByTokens)
                    if (token != "-1") inherited.Add(token, null);
            }
            else
            {
                // A missing property gives an empty set, which Update would write back as "-1".
                inherited = new Dictionary<string, string>(1);
            }
        }

        /// <summary>
        /// For inheriting categories exactly one of these three is non-null; for the others none
        /// is.
        /// </summary>
        private Dictionary<string, string> libraryInheritedBy;
        private Dictionary<string, string> webInheritedBy;
        private Dictionary<string, string> contentTypeInheritedBy;
        /// <summary>
        /// The item whose property bag is read here and written by Update.
        /// </summary>
        private SPListItem inheritingItem;

    }
}
