/*
 * Extension methods on SPFeatureReceiverProperties used by feature receivers. The TryCast methods
 * cast the feature's parent to the object for one scope and report success through a bool plus an
 * out parameter, so callers can check scope without casting exceptions. UpdateModule reads the
 * Module elements of the feature definition, finds each File on disk under the feature's root
 * directory, and uploads it over its URL in the site collection's web. For libraries, it handles
 * check-out, check-in and approval.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;

namespace Zenvera.SharePoint.Extensions
{
    public static class SPFeatureReceiverPropertiesExtensions
    {
        public static bool TryCastToSiteCollection(this SPFeatureReceiverProperties instance, out SPSite sitecollection)
        {
            // as gives null rather than throwing for a web, web application or farm parent;
            // instance.Feature must not be null, since it is dereferenced here.
            sitecollection = instance.Feature.Parent as SPSite;
            return sitecollection != null;
        }

        public static bool TryCastToSite(this SPFeatureReceiverProperties instance, out SPWeb site)
        {
            // A web-scoped feature returns its own web; a site-scoped one falls back to the root
            // web, so true covers both scopes.
            site = instance.Feature.Parent as SPWeb;
            if (site == null)
            {
                SPSite sitecollection;
                if (!instance.TryCastToSiteCollection(out sitecollection))
                    return false;
                site = sitecollection.RootWeb;
            }
            return site != null;
        }

        public static bool TryCastToWebApplication(this SPFeatureReceiverProperties instance, out SPWebApplication application)
        {
            // Returns false for site, web and farm parents, so only web-application-scoped
            // features succeed.
            application = instance.Feature.Parent as SPWebApplication;
            return application != null;
        }

        public static bool TryCastToFarm(this SPFeatureReceiverProperties instance, out SPFarm farm)
        {
            // Returns false for any parent that is not the farm itself.
            farm = instance.Feature.Parent as SPFarm;
            return farm != null;
        }

        /// <summary>Updates the contents of a module based on what's in the feature definition for a feature</summary>
        /// <remarks>Useful when developing solutions since it doesn't require solution activation</remarks>
        public static void UpdateModule(this SPFeatureReceiverProperties instance)
        {
            // Element definitions are read for the current culture, and only Module elements are
            // kept; each module's namespace is captured so its File children can be matched by
            // qualified name.
            var modules = (from element in instance.Feature.Definition.GetElementDefinitions(CultureInfo.CurrentCulture).Cast<SPElementDefinition>()
                           where element.ElementType == "Module"
                           let xmlns = XNamespace.Get(element.XmlDefinition.NamespaceURI)
                           let module = XElement.Parse(element.XmlDefinition.OuterXml)
                           select new
                           {
                               // A Module with no Path attribute resolves to the feature's root
                               // directory itself.
                               path = Path.Combine(element.FeatureDefinition.RootDirectory, module.Attribute("Path") == null ? string.Empty : module.Attribute("Path").Value),
                       files = (from file in module.Elements(xmlns.GetName("File"))
                               select new {
                                   // Each File element must have both Url and Path attributes,
                                   // because Value is read without a null check.
                                   url = file.Attribute("Url").Value,
                                   path = file.Attribute("Path").Value
                               }).ToList()
                   }).ToList();
            // Only site-scoped parents work: for any other parent the as cast gives null and
            // OpenWeb throws; using disposes the opened web.
            using (var web = (instance.Feature.Parent as SPSite).OpenWeb())
            {
                modules.ForEach(module =>
                {
                    module.files.ForEach(file =>
                    {
                        // The file's disk path is joined under the module path; for example, a
                        // module path ending in Pages with a file path a.aspx gives Pages\a.aspx
                        // under the root.
                        string path = Path.Combine(module.path, file.path);
                        // The target URL is the web's absolute URL, a slash, then the file's Url
                        // attribute, so the Url attribute must be relative to that web.
                        string url = web.Url + '/' + file.url;
                        // Files that are missing on disk are skipped without any message.
                        if (File.Exists(path))
                        {
                            using (var reader = new StreamReader(path))
                            {
                                var spFile = web.GetFile(url);
                                // DocumentLibrary is set only when the file sits in a library, and
                                // only then are that library's check-out and approval settings
                                // applied around the overwrite.
                                if (spFile.DocumentLibrary != null)
                                {
                                    bool HasCheckedOut = spFile.Item.ParentList.ForceCheckout;
                                    bool HasApproved = spFile.Item.ParentList.EnableModeration;

                                    // Checking out first lets a library that forces check-out
                                    // accept the overwrite below.
                                    if (HasCheckedOut) { spFile.CheckOut(); };
                                    // Add with overwrite true replaces the content from the disk
                                    // stream and returns a new SPFile, which the check-in and
                                    // approval steps then act on.
                                    spFile = web.Files.Add(url, reader.BaseStream, true);
                                    if (HasCheckedOut) { spFile.CheckIn("Updated", SPCheckinType.MajorCheckIn); }
                                    // Approval follows check-in, so a moderated library publishes
                                    // the major version just checked in.
                                    if (HasApproved) { spFile.Approve("Updated"); }
                                    spFile.Update();
                                }
                                else
                                {
                                    // Outside a library, the file is overwritten directly with no
                                    // check-out, check-in or approval.
                                    spFile = web.Files.Add(url, reader.BaseStream, true);
                                }
                            }
                        }
                    });
                });
            }
        }
    }
}
