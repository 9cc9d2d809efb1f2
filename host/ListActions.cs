// The example host: what SharePoint's list UI does (create a list from a template, add, edit,
// delete, upload, check out/in, publish and approve items, show a list's items), as host handler
// actions. See the README.
using System;
using System.Collections.Specialized;
using System.Globalization;
using System.Linq;
using System.Text;
using Microsoft.SharePoint;
using Zenvera.Service.Client;

namespace Zenvera.Host
{
    /// <summary>
    /// List and item actions; values come as f.&lt;internal name&gt;=&lt;value&gt; parameters.
    /// </summary>
    public static class ListActions
    {
        /// <summary>
        /// The list whose root folder (or a page in it) the URL names.
        /// </summary>
        internal static SPList List(string url)
        {
            Uri uri = new Uri(url);
            SPSite site = SPSite.FindByUrl(url);
            return site.WebForPath(uri.AbsolutePath).GetList(uri.AbsolutePath);
        }

        private static SPListItem Item(string listUrl, string id)
        {
            return List(listUrl).GetItemById(int.Parse(id, CultureInfo.InvariantCulture));
        }

        private static void SetValues(SPListItem item, NameValueCollection query)
        {
            foreach (string key in query.AllKeys.Where(k => k != null && k.StartsWith("f.", StringComparison.Ordinal)))
            {
                string value = query[key];
                item[key.Substring(2)] = value.Length == 0 ? null : value;
            }
        }

        public static string NewList(string webUrl, string title, string listUrl, string featureId, int template, bool versioning)
        {
            SPWeb web = SPSite.FindByUrl(webUrl).WebForPath(new Uri(webUrl).AbsolutePath);
            Guid id = web.Lists.Add(title, string.Empty, listUrl, featureId, template, null);
            web.Lists[id].EnableVersioning = versioning;
            web.Lists[id].Update();
            return string.Format("Created list {0} ({1}) at {2}.\n", title, id, web.Lists[id].RootFolder.ServerRelativeUrl);
        }

        public static string AddItem(string listUrl, string contentType, NameValueCollection query)
        {
            SPList list = List(listUrl);
            SPListItem item = list.AddItem();
            if (!string.IsNullOrEmpty(contentType))
            {
                item["ContentTypeId"] = list.ContentTypes[contentType].Id;
            }
            SetValues(item, query);
            item.Update();
            return string.Format("Added item {0} to {1}.\n", item.ID, list.Title);
        }

        public static string UpdateItem(string listUrl, string id, NameValueCollection query)
        {
            SPListItem item = Item(listUrl, id);
            SetValues(item, query);
            item.Update();
            return string.Format("Updated item {0}.\n", item.ID);
        }

        public static string DeleteItem(string listUrl, string id)
        {
            Item(listUrl, id).Delete();
            return string.Format("Deleted item {0}.\n", id);
        }

        /// <summary>
        /// Uploads a document (its content as text) into the library, as the library's upload page does.
        /// </summary>
        public static string Upload(string listUrl, string name, string content)
        {
            SPList list = List(listUrl);
            SPFile file = list.RootFolder.Files.Add(name, Encoding.UTF8.GetBytes(content ?? string.Empty), true);
            return string.Format("Uploaded {0} as item {1}, version {2}.\n", file.ServerRelativeUrl, file.Item.ID, file.UIVersionLabel);
        }

        public static string FileAction(string listUrl, string id, string action, string checkinType)
        {
            SPFile file = Item(listUrl, id).File;
            switch (action)
            {
                case "checkout":
                    file.CheckOut();
                    break;
                case "checkin":
                    file.CheckIn("Checked in through the host", checkinType == "minor" ? SPCheckinType.MinorCheckIn : SPCheckinType.MajorCheckIn);
                    break;
                case "undocheckout":
                    file.UndoCheckOut();
                    break;
                case "publish":
                    file.Publish("Published through the host");
                    break;
                default:
                    file.Approve("Approved through the host");
                    break;
            }
            file = Item(listUrl, id).File;
            return string.Format("{0} {1}: version {2}, {3}{4}.\n", action, file.ServerRelativeUrl, file.UIVersionLabel, file.Level,
                file.CheckOutType == SPFile.SPCheckOutType.None ? string.Empty : ", checked out to " + file.CheckedOutByUser.LoginName);
        }

        /// <summary>
        /// The site collection's SharePoint groups with their ids and members.
        /// </summary>
        public static string Groups(string siteUrl)
        {
            StringBuilder text = new StringBuilder();
            foreach (SPGroup group in new SPSite(siteUrl).RootWeb.SiteGroups)
            {
                text.AppendFormat("group {0} {1}: {2}\n", group.ID, group.Name, string.Join(", ", group.Users.Cast<SPUser>().Select(u => u.LoginName)));
            }
            return text.ToString();
        }

        /// <summary>
        /// Sets (or, with no value, removes) a property of the list's root folder, as the Management Shell does.
        /// </summary>
        public static string FolderProperty(string listUrl, string name, string value)
        {
            SPFolder folder = List(listUrl).RootFolder;
            folder.Properties.Remove(name);
            if (!string.IsNullOrEmpty(value))
            {
                folder.Properties[name] = value;
            }
            folder.Update();
            return string.Format("{0}: {1} = {2}\n", folder.ServerRelativeUrl, name, value);
        }

        /// <summary>
        /// Enables a library for reading notifications through the SDK (LFSAddShadowList,
        /// LFSRegisterLibraryToShadowList). Both need the options licence; when they refuse, this try
        /// begins behind that check, with the steps that follow it in those methods. The Zenvera web
        /// feature keeps its own licence check, so this works only where that feature is active.
        /// </summary>
        public static string EnableLibrary(string listUrl, bool addDefaultReadingCategories)
        {
            SPList library = List(listUrl);
            SPWeb web = library.ParentWeb;
            StringBuilder text = new StringBuilder();
            SPList shadowList = web.Lists.TryGetList("Lēgeris Reading Categories");
            if (shadowList == null)
            {
                try
                {
                    shadowList = Services.LFSAddShadowList(web);
                }
                catch (NotSupportedException e)
                {
                    text.AppendFormat("LFSAddShadowList refused: {0}\nBeginning behind the licence check.\n", e.Message);
                    shadowList = Services.AddShadowList(web);
                }
            }
            SPListItem libraryCategory;
            try
            {
                libraryCategory = Services.LFSRegisterLibraryToShadowList(library, shadowList, addDefaultReadingCategories);
            }
            catch (NotSupportedException e)
            {
                text.AppendFormat("LFSRegisterLibraryToShadowList refused: {0}\nBeginning behind the licence check.\n", e.Message);
                if (library.RootFolder.Properties.ContainsKey(Zenvera.Service.serviceConsts.RAUProperties.RAU_OwningShadowList.ToString()))
                {
                    throw new ArgumentException("List is already Zenvera enabled", "listToZenveraEnabled");
                }
                if (web.Features[ZenveraFeature] == null)
                {
                    web.Features.Add(ZenveraFeature);
                }
                libraryCategory = Services.RegisterLibraryToShadowList(library, shadowList, addDefaultReadingCategories);
            }
            text.AppendFormat("{0} is enabled with shadow list {1}{2}.\n", library.Title, shadowList.RootFolder.ServerRelativeUrl,
                libraryCategory == null ? string.Empty : ", library reading category " + libraryCategory.ID);
            return text.ToString();
        }

        /// <summary>
        /// Adds a question to a survey, as the survey's "Add question" page does: a column of the
        /// survey and of its content type, whose source is the survey.
        /// </summary>
        public static string AddQuestion(string listUrl, string question, string type, bool required)
        {
            SPList survey = List(listUrl);
            string name = survey.Fields.Add(question, string.IsNullOrEmpty(type) ? SPFieldType.Text : (SPFieldType)Enum.Parse(typeof(SPFieldType), type, true), required);
            survey.Update();
            return string.Format("Added question {0} ({1}, {2}{3}) to {4}.\n", question, name, survey.Fields.GetFieldByInternalName(name).TypeAsString, required ? ", required" : string.Empty, survey.Title);
        }

        private static readonly Guid ZenveraFeature = new Guid("13cd48be-f4e6-46a5-b3ca-a198dafda3dc");

        /// <summary>
        /// The list's items, each with every column that has a value.
        /// </summary>
        public static string ShowItems(string listUrl)
        {
            SPList list = List(listUrl);
            StringBuilder text = new StringBuilder();
            text.AppendFormat("{0} ({1} items)\n", list.Title, list.ItemCount);
            foreach (SPListItem item in list.Items)
            {
                text.AppendFormat("item {0} [{1}]\n", item.ID, item.ContentType == null ? string.Empty : item.ContentType.Name);
                foreach (SPField field in list.Fields)
                {
                    object value = item.RawValue(field.InternalName);
                    if (value != null && value.ToString().Length > 0)
                    {
                        text.AppendFormat("  {0} = {1}\n", field.InternalName, Convert.ToString(value, CultureInfo.InvariantCulture));
                    }
                }
                foreach (string key in item.Properties.Keys.Cast<object>().Select(k => k.ToString()).OrderBy(k => k))
                {
                    text.AppendFormat("  (property) {0} = {1}\n", key, item.Properties[key]);
                }
            }
            return text.ToString();
        }
    }
}
