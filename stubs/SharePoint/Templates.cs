// Stand-in for SharePoint (assembly Microsoft.SharePoint): what a new root web and a new list get
// from SharePoint's own templates (permission levels, content types, standard columns), and lists
// made from a feature's list template schema. Not SharePoint's own code; see the README.
using System;
using System.Linq;
using System.Xml.Linq;

namespace Microsoft.SharePoint
{
    /// <summary>
    /// Gives a new root web only five permission levels, the Title and Name site columns and four
    /// content types, far fewer than SharePoint's own site templates create; lists made from a
    /// built-in template likewise get only a small set of standard columns and a single All Items
    /// view, and other templates are built from their schema.xml.
    /// </summary>
    internal static class SPBuiltIns
    {
        private const SPBasePermissions Read = SPBasePermissions.ViewListItems | SPBasePermissions.OpenItems | SPBasePermissions.ViewVersions
            | SPBasePermissions.ViewPages | SPBasePermissions.Open;

        private const SPBasePermissions Contribute = Read | SPBasePermissions.AddListItems | SPBasePermissions.EditListItems
            | SPBasePermissions.DeleteListItems | SPBasePermissions.DeleteVersions;

        /// <summary>Gives a new site collection's root web its permission levels, columns and content types.</summary>
        internal static void AddTo(SPWeb rootWeb)
        {
            rootWeb.roleDefinitions.Add(new SPRoleDefinition("Full Control", SPRoleType.Administrator, SPBasePermissions.FullMask));
            rootWeb.roleDefinitions.Add(new SPRoleDefinition("Design", SPRoleType.WebDesigner, Contribute | SPBasePermissions.ApproveItems | SPBasePermissions.ManageLists));
            rootWeb.roleDefinitions.Add(new SPRoleDefinition("Edit", SPRoleType.Editor, Contribute | SPBasePermissions.ManageLists));
            rootWeb.roleDefinitions.Add(new SPRoleDefinition("Contribute", SPRoleType.Contributor, Contribute));
            rootWeb.roleDefinitions.Add(new SPRoleDefinition("Read", SPRoleType.Reader, Read));

            SPFieldCollection fields = new SPFieldCollection(rootWeb.siteFields, null, rootWeb);
            SPField title = SPFieldCollection.Create(fields, "Text", "Title");
            rootWeb.siteFields.Add(title);
            SPField fileLeafRef = SPFieldCollection.Create(fields, "File", "Name");
            fileLeafRef.InternalName = "FileLeafRef";
            rootWeb.siteFields.Add(fileLeafRef);

            SPContentType item = new SPContentType(SPBuiltInContentTypeId.Item, "Item", "List Content Types", rootWeb, null);
            item.fieldLinks.Add(title);
            SPContentType document = new SPContentType(SPBuiltInContentTypeId.Document, "Document", "Document Content Types", rootWeb, null);
            document.fieldLinks.Add(fileLeafRef);
            document.fieldLinks.Add(title);
            SPContentType folder = new SPContentType(SPBuiltInContentTypeId.Folder, "Folder", "Folder Content Types", rootWeb, null);
            rootWeb.contentTypes.Add(new SPContentType(SPBuiltInContentTypeId.System, "System", "_Hidden", rootWeb, null));
            rootWeb.contentTypes.Add(item);
            rootWeb.contentTypes.Add(document);
            rootWeb.contentTypes.Add(folder);
        }
    }

    internal static class SPListTemplates
    {
        /// <summary>
        /// Only a small part of the hidden and read-only columns SharePoint adds to every list; a
        /// column outside this table exists here only when a schema or content type supplies it.
        /// </summary>
        private static readonly string[][] StandardColumns =
        {
            new[] { "ID", "ID", "Counter" },
            new[] { "ContentType", "Content Type", "Computed" },
            new[] { "ContentTypeId", "Content Type ID", "ContentTypeId" },
            new[] { "Created", "Created", "DateTime" },
            new[] { "Modified", "Modified", "DateTime" },
            new[] { "Author", "Created By", "User" },
            new[] { "Editor", "Modified By", "User" },
            new[] { "_UIVersionString", "Version", "Text" },
            new[] { "_ModerationStatus", "Approval Status", "ModStat" },
            new[] { "UniqueId", "Unique Id", "Guid" },
            new[] { "FileLeafRef", "Name", "File" }
        };

        /// <summary>
        /// SharePoint gives a document library many more file columns than these three.
        /// </summary>
        private static readonly string[][] DocumentColumns =
        {
            new[] { "FileRef", "URL Path", "Lookup" },
            new[] { "CheckoutUser", "Checked Out To", "User" },
            new[] { "FSObjType", "Item Type", "Lookup" }
        };

        private static void AddColumn(SPList list, string internalName, string title, string type)
        {
            if (list.fields.Any(f => string.Equals(f.InternalName, internalName, StringComparison.OrdinalIgnoreCase)))
            {
                return;
            }
            SPField field = SPFieldCollection.Create(new SPFieldCollection(list.fields, list, list.ParentWeb), type, title);
            field.InternalName = internalName;
            field.ReadOnlyField = internalName != "Title";
            list.fields.Add(field);
        }

        /// <summary>A list's own copy of a site content type, with the type's columns added to the list.</summary>
        internal static SPContentType ListCopy(SPContentType siteType, SPList list)
        {
            SPContentType copy = new SPContentType(new SPContentTypeId(siteType.Id + "00" + Guid.NewGuid().ToString("N")), siteType.Name, siteType.Group, list.ParentWeb, list);
            copy.Description = siteType.Description;
            copy.Hidden = siteType.Hidden;
            foreach (SPField field in siteType.fieldLinks)
            {
                SPField listField = list.fields.FirstOrDefault(f => string.Equals(f.InternalName, field.InternalName, StringComparison.OrdinalIgnoreCase));
                if (listField == null)
                {
                    listField = SPFieldCollection.Create(new SPFieldCollection(list.fields, list, list.ParentWeb), field.TypeAsString, field.Title);
                    SPFieldCollection.ApplySchema(listField, XElement.Parse(field.SchemaXml));
                    list.fields.Add(listField);
                }
                copy.fieldLinks.Add(listField);
            }
            return copy;
        }

        /// <summary>Makes a list of a built-in template, or of a template a feature registered on the site collection.</summary>
        internal static SPList Create(SPWeb web, string title, string description, string url, Guid featureId, int templateType)
        {
            SPList list;
            switch ((SPListTemplateType)templateType)
            {
                case SPListTemplateType.DocumentLibrary:
                    list = new SPDocumentLibrary(web, title, description, url, templateType, featureId);
                    Standard(list, "Document", "Folder");
                    return list;
                case SPListTemplateType.GenericList:
                case SPListTemplateType.Links:
                case SPListTemplateType.Announcements:
                case SPListTemplateType.Contacts:
                case SPListTemplateType.Events:
                case SPListTemplateType.Tasks:
                    list = new SPList(web, title, description, url, templateType, SPBaseType.GenericList, featureId);
                    Standard(list, "Item");
                    return list;
                case SPListTemplateType.Survey:
                    list = new SPList(web, title, description, url, templateType, SPBaseType.Survey, featureId);
                    Standard(list, "Item");
                    // A response has no title of its own; the survey's views: its responses and the
                    // graphical summary of its answers.
                    list.fields.First(f => f.InternalName == "Title").Hidden = true;
                    list.views[0].Title = "All Responses";
                    list.views.Add(new SPView("Graphical Summary", list.RootFolder.ServerRelativeUrl + "/summary.aspx"));
                    return list;
            }
            SPListTemplateDefinition template = web.Site.listTemplates.FirstOrDefault(t => t.Type == templateType && (featureId == Guid.Empty || t.FeatureId == featureId));
            if (template == null)
            {
                throw new SPException(string.Format("The list template {0} of feature {1} is not available in this site collection.", templateType, featureId));
            }
            list = template.BaseType == SPBaseType.DocumentLibrary
                ? new SPDocumentLibrary(web, title, description, url, templateType, template.FeatureId)
                : new SPList(web, title, description, url, templateType, template.BaseType, template.FeatureId);
            FromSchema(list, XElement.Load(template.SchemaPath));
            return list;
        }

        private static void Standard(SPList list, params string[] contentTypes)
        {
            foreach (string[] column in StandardColumns)
            {
                AddColumn(list, column[0], column[1], column[2]);
            }
            if (list.BaseType == SPBaseType.DocumentLibrary)
            {
                foreach (string[] column in DocumentColumns)
                {
                    AddColumn(list, column[0], column[1], column[2]);
                }
            }
            foreach (string name in contentTypes)
            {
                list.contentTypes.Add(ListCopy(list.ParentWeb.AvailableContentTypeList().First(ct => ct.Name == name), list));
            }
            list.views.Add(new SPView("All Items", list.DefaultViewUrl));
        }

        /// <summary>Builds a list from its template's schema.xml: content types, columns and views.</summary>
        private static void FromSchema(SPList list, XElement schema)
        {
            XNamespace ns = schema.Name.Namespace;
            XElement metaData = schema.Element(ns + "MetaData");
            Standard(list);
            foreach (XElement field in metaData.Element(ns + "Fields").Elements(ns + "Field"))
            {
                SPField listField = SPFieldCollection.Create(new SPFieldCollection(list.fields, list, list.ParentWeb), (string)field.Attribute("Type"),
                    (string)field.Attribute("DisplayName") ?? (string)field.Attribute("Name"));
                SPFieldCollection.ApplySchema(listField, field);
                list.fields.RemoveAll(f => string.Equals(f.InternalName, listField.InternalName, StringComparison.OrdinalIgnoreCase));
                list.fields.Add(listField);
            }
            XElement contentTypes = metaData.Element(ns + "ContentTypes");
            foreach (XElement reference in contentTypes == null ? Enumerable.Empty<XElement>() : contentTypes.Elements())
            {
                SPContentTypeId id = new SPContentTypeId((string)reference.Attribute("ID"));
                SPContentType siteType = list.ParentWeb.AvailableContentTypeList().FirstOrDefault(ct => ct.Id == id);
                if (siteType == null)
                {
                    throw new SPException("The content type " + id + " that the list schema names does not exist.");
                }
                list.contentTypes.Add(ListCopy(siteType, list));
            }
        }
    }
}
