// Stand-in for SharePoint (assembly Microsoft.SharePoint): features. Definitions are read from
// feature.xml under the hive's TEMPLATE/FEATURES; installing, activating, deactivating and
// uninstalling run the feature's receiver as SharePoint does. Not SharePoint's own code; see the
// README.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml;
using Microsoft.SharePoint.Administration;

namespace Microsoft.SharePoint
{
    public enum SPFeatureScope
    {
        ScopeInvalid = 0,
        Farm = 1,
        WebApplication = 2,
        Site = 3,
        Web = 4
    }

    public class SPFeatureReceiver
    {
        public virtual void FeatureInstalled(SPFeatureReceiverProperties properties)
        {
        }

        public virtual void FeatureActivated(SPFeatureReceiverProperties properties)
        {
        }

        public virtual void FeatureDeactivating(SPFeatureReceiverProperties properties)
        {
        }

        public virtual void FeatureUninstalling(SPFeatureReceiverProperties properties)
        {
        }
    }

    public sealed class SPFeatureReceiverProperties
    {
        internal SPFeatureReceiverProperties(SPFeatureDefinition definition, SPFeature feature)
        {
            this.Definition = definition;
            this.Feature = feature;
        }

        public SPFeatureDefinition Definition { get; private set; }

        /// <summary>The activated feature; null while the feature is installed or uninstalled.</summary>
        public SPFeature Feature { get; private set; }
    }

    public sealed class SPFeature
    {
        internal SPFeature(SPFeatureDefinition definition, object parent)
        {
            this.Definition = definition;
            this.Parent = parent;
        }

        public SPFeatureDefinition Definition { get; private set; }

        public Guid DefinitionId
        {
            get { return this.Definition.Id; }
        }

        /// <summary>The farm, web application, site collection or web the feature is active on.</summary>
        public object Parent { get; private set; }
    }

    public sealed class SPElementDefinition
    {
        internal SPElementDefinition(SPFeatureDefinition feature, XmlElement element)
        {
            this.FeatureDefinition = feature;
            this.XmlDefinition = element;
        }

        public string ElementType
        {
            get { return this.XmlDefinition.LocalName; }
        }

        public XmlNode XmlDefinition { get; private set; }

        public SPFeatureDefinition FeatureDefinition { get; private set; }
    }

    public sealed class SPElementDefinitionCollection : IEnumerable<SPElementDefinition>
    {
        private readonly List<SPElementDefinition> elements;

        internal SPElementDefinitionCollection(List<SPElementDefinition> elements)
        {
            this.elements = elements;
        }

        public int Count
        {
            get { return this.elements.Count; }
        }

        public IEnumerator<SPElementDefinition> GetEnumerator()
        {
            return this.elements.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return this.GetEnumerator();
        }
    }

    /// <summary>A feature as its feature.xml describes it.</summary>
    public sealed class SPFeatureDefinition
    {
        private const string Ns = "http://schemas.microsoft.com/sharepoint/";
        private readonly XmlDocument manifest = new XmlDocument();

        internal SPFeatureDefinition(string featureXmlPath)
        {
            this.RootDirectory = Path.GetDirectoryName(featureXmlPath);
            this.manifest.Load(featureXmlPath);
            XmlElement root = this.manifest.DocumentElement;
            this.Id = new Guid(root.GetAttribute("Id"));
            this.DisplayName = Path.GetFileName(this.RootDirectory);
            this.Title = root.GetAttribute("Title");
            this.Scope = (SPFeatureScope)Enum.Parse(typeof(SPFeatureScope), root.GetAttribute("Scope"), true);
            this.ReceiverAssembly = root.GetAttribute("ReceiverAssembly");
            this.ReceiverClass = root.GetAttribute("ReceiverClass");
        }

        public Guid Id { get; private set; }

        /// <summary>The feature's folder name, as SharePoint names installed features.</summary>
        public string DisplayName { get; private set; }

        public string Title { get; private set; }

        public SPFeatureScope Scope { get; private set; }

        public string RootDirectory { get; private set; }

        public string ReceiverAssembly { get; private set; }

        public string ReceiverClass { get; private set; }

        public SPElementDefinitionCollection GetElementDefinitions(CultureInfo culture)
        {
            // The culture argument is not used here, so elements come back exactly as written in
            // their files. SharePoint uses the culture to pick localized resource values for the
            // element definitions.
            List<SPElementDefinition> elements = new List<SPElementDefinition>();
            XmlNamespaceManager ns = new XmlNamespaceManager(this.manifest.NameTable);
            ns.AddNamespace("sp", Ns);
            foreach (XmlElement manifestRef in this.manifest.SelectNodes("/sp:Feature/sp:ElementManifests/sp:ElementManifest", ns))
            {
                XmlDocument elementsXml = new XmlDocument();
                elementsXml.Load(Path.Combine(this.RootDirectory, manifestRef.GetAttribute("Location").Replace('\\', '/')));
                foreach (XmlNode node in elementsXml.DocumentElement.ChildNodes)
                {
                    XmlElement element = node as XmlElement;
                    if (element != null)
                    {
                        elements.Add(new SPElementDefinition(this, element));
                    }
                }
            }
            return new SPElementDefinitionCollection(elements);
        }

        /// <summary>A new instance of the feature's receiver class, or null when it has none.</summary>
        internal SPFeatureReceiver CreateReceiver()
        {
            if (string.IsNullOrEmpty(this.ReceiverClass))
            {
                return null;
            }
            Type type = ResolveType(this.ReceiverAssembly, this.ReceiverClass);
            return (SPFeatureReceiver)Activator.CreateInstance(type);
        }

        /// <summary>
        /// Finds a type by its assembly's simple name: the stand-in's assemblies are not signed
        /// with the product's key, so strong names are matched on the name alone.
        /// </summary>
        internal static Type ResolveType(string assemblyName, string typeName)
        {
            string simpleName = new AssemblyName(assemblyName).Name;
            Assembly assembly = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == simpleName) ?? Assembly.Load(simpleName);
            Type type = assembly.GetType(typeName, false);
            if (type == null)
            {
                throw new SPException(string.Format("The type {0} was not found in {1}.", typeName, simpleName));
            }
            return type;
        }

        internal static string FeaturesFolder
        {
            get { return StandIn.HivePath("TEMPLATE/FEATURES"); }
        }
    }

    /// <summary>The features installed in the farm.</summary>
    public sealed class SPFeatureDefinitionCollection : IEnumerable<SPFeatureDefinition>
    {
        private readonly SPFarm farm;

        internal SPFeatureDefinitionCollection(SPFarm farm)
        {
            this.farm = farm;
        }

        public SPFeatureDefinition this[Guid id]
        {
            get { return this.farm.InstalledFeatures.FirstOrDefault(f => f.Id == id); }
        }

        public SPFeatureDefinition this[string name]
        {
            get { return this.farm.InstalledFeatures.FirstOrDefault(f => string.Equals(f.DisplayName, name, StringComparison.OrdinalIgnoreCase)); }
        }

        /// <summary>Installs the feature whose feature.xml lies at this path under TEMPLATE/FEATURES.</summary>
        public SPFeatureDefinition Add(string relativePathToFeatureManifest, Guid solutionId, bool force)
        {
            SPFeatureDefinition definition = new SPFeatureDefinition(Path.Combine(SPFeatureDefinition.FeaturesFolder, relativePathToFeatureManifest.Replace('\\', '/')));
            if (this[definition.Id] != null)
            {
                if (!force)
                {
                    throw new SPException(string.Format("The feature {0} ({1}) is already installed in this farm.", definition.DisplayName, definition.Id));
                }
                this.farm.InstalledFeatures.Remove(this[definition.Id]);
            }
            this.farm.InstalledFeatures.Add(definition);
            SPFeatureReceiver receiver = definition.CreateReceiver();
            if (receiver != null)
            {
                receiver.FeatureInstalled(new SPFeatureReceiverProperties(definition, null));
            }
            return definition;
        }

        /// <summary>Uninstalls the feature, running its receiver's FeatureUninstalling first.</summary>
        public void Remove(Guid featureId, bool force)
        {
            SPFeatureDefinition definition = this[featureId];
            if (definition == null)
            {
                throw new SPException(string.Format("The feature {0} is not installed in this farm.", featureId));
            }
            SPFeatureReceiver receiver = definition.CreateReceiver();
            if (receiver != null)
            {
                receiver.FeatureUninstalling(new SPFeatureReceiverProperties(definition, null));
            }
            this.farm.InstalledFeatures.Remove(definition);
        }

        public IEnumerator<SPFeatureDefinition> GetEnumerator()
        {
            return this.farm.InstalledFeatures.ToList().GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return this.GetEnumerator();
        }
    }

    /// <summary>The features active on one farm, web application, site collection or web.</summary>
    public sealed class SPFeatureCollection : IEnumerable<SPFeature>
    {
        private readonly object parent;
        private readonly List<SPFeature> active = new List<SPFeature>();

        internal SPFeatureCollection(object parent)
        {
            this.parent = parent;
        }

        public int Count
        {
            get { return this.active.Count; }
        }

        /// <summary>The active feature with this definition id, or null.</summary>
        public SPFeature this[Guid featureId]
        {
            get { return this.active.FirstOrDefault(f => f.DefinitionId == featureId); }
        }

        public SPFeature Add(Guid featureId)
        {
            return this.Add(featureId, false);
        }

        /// <summary>
        /// Activates an installed feature here: its elements are provisioned, then its receiver's
        /// FeatureActivated runs; if that throws, the feature is not activated.
        /// </summary>
        public SPFeature Add(Guid featureId, bool force)
        {
            SPFeatureDefinition definition = SPFarm.Local.FeatureDefinitions[featureId];
            if (definition == null)
            {
                throw new SPException(string.Format("Feature with Id '{0}' is not installed in this farm, and cannot be added to this scope.", featureId));
            }
            SPFeature existing = this[featureId];
            if (existing != null)
            {
                if (!force)
                {
                    throw new SPException(string.Format("Feature '{0}' ({1}) is already activated at scope '{2}'.", definition.DisplayName, featureId, this.parent));
                }
                this.active.Remove(existing);
            }
            SPFeature feature = new SPFeature(definition, this.parent);
            this.active.Add(feature);
            try
            {
                SPElementProvisioning.Provision(feature);
                SPFeatureReceiver receiver = definition.CreateReceiver();
                if (receiver != null)
                {
                    receiver.FeatureActivated(new SPFeatureReceiverProperties(definition, feature));
                }
            }
            catch
            {
                this.active.Remove(feature);
                SPElementProvisioning.Unprovision(feature);
                throw;
            }
            return feature;
        }

        public void Remove(Guid featureId)
        {
            this.Remove(featureId, false);
        }

        /// <summary>Deactivates the feature: its receiver's FeatureDeactivating runs, then it is removed.</summary>
        public void Remove(Guid featureId, bool force)
        {
            SPFeature feature = this[featureId];
            if (feature == null)
            {
                throw new SPException(string.Format("Feature '{0}' is not activated at this scope.", featureId));
            }
            SPFeatureReceiver receiver = feature.Definition.CreateReceiver();
            if (receiver != null)
            {
                receiver.FeatureDeactivating(new SPFeatureReceiverProperties(feature.Definition, feature));
            }
            SPElementProvisioning.Unprovision(feature);
            this.active.Remove(feature);
        }

        public IEnumerator<SPFeature> GetEnumerator()
        {
            return this.active.ToList().GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return this.GetEnumerator();
        }
    }
}
