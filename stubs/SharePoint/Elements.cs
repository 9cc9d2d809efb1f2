// Stand-in for SharePoint (assembly Microsoft.SharePoint): what activating a feature provisions
// from its element manifests (modules, list templates, list instances, receivers, site columns,
// content types, delegate controls). Not SharePoint's own code; see the README.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using Microsoft.SharePoint.Administration;

namespace Microsoft.SharePoint
{
    /// <summary>A delegate control a feature registered: the control class or .ascx that fills a named slot.</summary>
    internal sealed class SPDelegateControl
    {
        internal Guid FeatureId;
        internal string Id;
        internal int Sequence;
        internal string ControlAssembly;
        internal string ControlClass;
        internal string ControlSrc;
    }

    internal static class SPElementProvisioning
    {
        internal static readonly List<SPDelegateControl> DelegateControls = new List<SPDelegateControl>();

        private static SPWeb WebOf(object parent)
        {
            SPWeb web = parent as SPWeb;
            if (web != null)
            {
                return web;
            }
            SPSite site = parent as SPSite;
            return site == null ? null : site.RootWeb;
        }

        internal static void Provision(SPFeature feature)
        {
            foreach (SPElementDefinition element in feature.Definition.GetElementDefinitions(CultureInfo.InvariantCulture))
            {
                XElement xml = XElement.Parse(element.XmlDefinition.OuterXml);
                XNamespace ns = xml.Name.Namespace;
                SPWeb web = WebOf(feature.Parent);
                // Element types not listed here, such as CustomAction, are skipped without effect
                // in this stub, while SharePoint provisions them when the feature is activated.
                switch (element.ElementType)
                {
                    case "Module":
                        ProvisionModule(web, feature.Definition, xml);
                        break;
                    case "ListTemplate":
                        web.Site.listTemplates.RemoveAll(t => t.FeatureId == feature.DefinitionId && t.Type == (int)xml.Attribute("Type"));
                        web.Site.listTemplates.Add(new SPListTemplateDefinition
                        {
                            Type = (int)xml.Attribute("Type"),
                            BaseType = (SPBaseType)(int)xml.Attribute("BaseType"),
                            FeatureId = feature.DefinitionId,
                            Name = (string)xml.Attribute("Name"),
                            SchemaPath = Path.Combine(feature.Definition.RootDirectory, (string)xml.Attribute("Name"), "schema.xml")
                        });
                        break;
                    case "ListInstance":
                        if (web.Lists.TryGetList((string)xml.Attribute("Title")) == null)
                        {
                            string featureId = (string)xml.Attribute("FeatureId") ?? feature.DefinitionId.ToString();
                            web.Lists.Add((string)xml.Attribute("Title"), (string)xml.Attribute("Description"), (string)xml.Attribute("Url"), featureId,
                                (int)xml.Attribute("TemplateType"), null);
                        }
                        break;
                    case "Receivers":
                        foreach (SPWeb boundWeb in ReceiverWebs(feature, xml))
                        {
                            AddReceivers(boundWeb, xml, feature.DefinitionId);
                        }
                        break;
                    case "Field":
                        if (!web.siteFields.Any(f => string.Equals(f.InternalName, (string)xml.Attribute("Name"), StringComparison.OrdinalIgnoreCase)))
                        {
                            new SPFieldCollection(web.siteFields, null, web).AddFieldAsXml(xml.ToString());
                        }
                        break;
                    case "ContentType":
                        AddContentType(web, xml);
                        break;
                    case "Control":
                        DelegateControls.RemoveAll(c => c.FeatureId == feature.DefinitionId && c.Id == (string)xml.Attribute("Id"));
                        DelegateControls.Add(new SPDelegateControl
                        {
                            FeatureId = feature.DefinitionId,
                            Id = (string)xml.Attribute("Id"),
                            Sequence = (int?)xml.Attribute("Sequence") ?? 100,
                            ControlAssembly = (string)xml.Attribute("ControlAssembly"),
                            ControlClass = (string)xml.Attribute("ControlClass"),
                            ControlSrc = (string)xml.Attribute("ControlSrc")
                        });
                        break;
                }
            }
        }

        /// <summary>Deactivation drops what only lives while the feature is active: delegate controls and bound receivers.</summary>
        internal static void Unprovision(SPFeature feature)
        {
            DelegateControls.RemoveAll(c => c.FeatureId == feature.DefinitionId);
            SPSite site = feature.Parent as SPSite;
            IEnumerable<SPWeb> webs = site != null ? (IEnumerable<SPWeb>)site.allWebs : new[] { WebOf(feature.Parent) };
            foreach (SPWeb web in webs.Where(w => w != null))
            {
                web.templateReceivers.RemoveAll(r => r.Value.FeatureId == feature.DefinitionId);
            }
        }

        /// <summary>
        /// The webs a Receivers element binds in: a web feature's own web; for a site collection
        /// feature, receivers bound to a list template reach the lists of that template in every
        /// web of the site collection (only the root web's with RootWebOnly="TRUE").
        /// </summary>
        private static IEnumerable<SPWeb> ReceiverWebs(SPFeature feature, XElement receivers)
        {
            SPSite site = feature.Parent as SPSite;
            bool byTemplate = receivers.Attribute("ListTemplateId") != null && receivers.Attribute("ListUrl") == null;
            if (site == null || !byTemplate || string.Equals((string)receivers.Attribute("RootWebOnly"), "TRUE", StringComparison.OrdinalIgnoreCase))
            {
                return new[] { WebOf(feature.Parent) };
            }
            return site.allWebs.ToList();
        }

        /// <summary>Copies a module's files into the web (overwriting), as &lt;File Url= Path= /&gt; names them.</summary>
        private static void ProvisionModule(SPWeb web, SPFeatureDefinition definition, XElement module)
        {
            XNamespace ns = module.Name.Namespace;
            string folder = (string)module.Attribute("Url") ?? string.Empty;
            string path = (string)module.Attribute("Path") ?? string.Empty;
            foreach (XElement file in module.Elements(ns + "File"))
            {
                string source = Path.Combine(definition.RootDirectory, path, (string)file.Attribute("Path") ?? (string)file.Attribute("Url"));
                string url = (folder.Length > 0 ? folder.TrimEnd('/') + "/" : string.Empty) + (string)file.Attribute("Url");
                source = source.Replace('\\', '/');
                web.Files.Add(url, File.ReadAllBytes(source), true).Data.SetupPath = source;
            }
        }

        /// <summary>Binds receivers to every list of the template in the web, now and later.</summary>
        private static void AddReceivers(SPWeb web, XElement receivers, Guid featureId)
        {
            XNamespace ns = receivers.Name.Namespace;
            int template = (int?)receivers.Attribute("ListTemplateId") ?? 0;
            string listUrl = (string)receivers.Attribute("ListUrl");
            foreach (XElement receiver in receivers.Elements(ns + "Receiver"))
            {
                SPList list = listUrl == null ? null : web.GetList(web.ServerRelativeUrl.TrimEnd('/') + "/" + listUrl);
                SPEventReceiverDefinition definition = list == null ? new SPEventReceiverDefinition(null) : list.EventReceivers.Add();
                definition.FeatureId = featureId;
                definition.Name = (string)receiver.Element(ns + "Name");
                definition.Type = (SPEventReceiverType)Enum.Parse(typeof(SPEventReceiverType), (string)receiver.Element(ns + "Type"));
                definition.Assembly = (string)receiver.Element(ns + "Assembly");
                definition.Class = (string)receiver.Element(ns + "Class");
                definition.SequenceNumber = (int?)receiver.Element(ns + "SequenceNumber") ?? 10000;
                string sync = (string)receiver.Element(ns + "Synchronization");
                definition.Synchronization = sync == null ? SPEventReceiverSynchronization.Default : (SPEventReceiverSynchronization)Enum.Parse(typeof(SPEventReceiverSynchronization), sync);
                if (list != null)
                {
                    definition.Update();
                }
                else
                {
                    web.templateReceivers.Add(new KeyValuePair<int, SPEventReceiverDefinition>(template, definition));
                }
            }
        }

        private static void AddContentType(SPWeb web, XElement xml)
        {
            XNamespace ns = xml.Name.Namespace;
            SPContentTypeId id = new SPContentTypeId((string)xml.Attribute("ID"));
            if (web.contentTypes.Any(ct => ct.Id == id))
            {
                return;
            }
            SPContentType contentType = new SPContentType(id, (string)xml.Attribute("Name"), (string)xml.Attribute("Group"), web, null);
            contentType.Description = (string)xml.Attribute("Description");
            SPContentType parent = contentType.Parent;
            if (parent != null)
            {
                contentType.fieldLinks.AddRange(parent.fieldLinks);
            }
            XElement fieldRefs = xml.Element(ns + "FieldRefs");
            foreach (XElement fieldRef in fieldRefs == null ? Enumerable.Empty<XElement>() : fieldRefs.Elements())
            {
                string name = (string)fieldRef.Attribute("Name");
                SPField field = web.Fields.FirstOrDefault(f => string.Equals(f.InternalName, name, StringComparison.OrdinalIgnoreCase)
                    || ((string)fieldRef.Attribute("ID") != null && f.Id == new Guid((string)fieldRef.Attribute("ID"))));
                if (fieldRef.Name == ns + "RemoveFieldRef")
                {
                    // A column of the parent type that this type does not have.
                    contentType.fieldLinks.RemoveAll(f => f == field || string.Equals(f.InternalName, name, StringComparison.OrdinalIgnoreCase));
                }
                else if (fieldRef.Name == ns + "FieldRef" && field != null && !contentType.fieldLinks.Contains(field))
                {
                    contentType.fieldLinks.Add(field);
                }
            }
            web.contentTypes.Add(contentType);
        }
    }
}
