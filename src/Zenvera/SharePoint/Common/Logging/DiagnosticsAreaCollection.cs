using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Microsoft.SharePoint.Administration;
using Zenvera.SharePoint.Common.Configuration;

namespace Zenvera.SharePoint.Common.Logging
{
    /// <summary>
    /// The diagnostics areas and their categories. Made with a config manager, it holds the areas
    /// saved in the farm's property bag and can save them back.
    /// </summary>
    public class DiagnosticsAreaCollection : IEnumerable<DiagnosticsArea>
    {
        /// <summary>
        /// The property bag key the areas are saved under.
        /// </summary>
        public const string ConfigKey = "Zenvera.SharePoint.Common.Logging.DiagnosticsAreas";

        private readonly List<DiagnosticsArea> areas = new List<DiagnosticsArea>();
        private readonly IConfigManager configManager;

        public DiagnosticsAreaCollection()
        {
        }

        /// <summary>
        /// Loads the saved areas.
        /// </summary>
        public DiagnosticsAreaCollection(IConfigManager configManager)
        {
            this.configManager = configManager;
            string saved = configManager.GetFromPropertyBag(ConfigKey);
            if (string.IsNullOrEmpty(saved))
            {
                return;
            }
            foreach (XElement areaXml in XElement.Parse(saved).Elements("Area"))
            {
                DiagnosticsArea area = new DiagnosticsArea((string)areaXml.Attribute("Name"));
                foreach (XElement category in areaXml.Elements("Category"))
                {
                    area.DiagnosticsCategories.Add(new DiagnosticsCategory((string)category.Attribute("Name"),
                        (EventSeverity)Enum.Parse(typeof(EventSeverity), (string)category.Attribute("EventSeverity")),
                        (TraceSeverity)Enum.Parse(typeof(TraceSeverity), (string)category.Attribute("TraceSeverity"))));
                }
                this.areas.Add(area);
            }
        }

        /// <summary>
        /// The area with this name, or null.
        /// </summary>
        public DiagnosticsArea this[string name]
        {
            get { return this.areas.FirstOrDefault(a => string.Equals(a.Name, name, StringComparison.OrdinalIgnoreCase)); }
        }

        public int Count
        {
            get { return this.areas.Count; }
        }

        public void Add(DiagnosticsArea area)
        {
            this.areas.Add(area);
        }

        public void Remove(DiagnosticsArea area)
        {
            this.areas.Remove(area);
        }

        /// <summary>
        /// Saves the areas to the farm's property bag, replacing those saved before.
        /// </summary>
        public void SaveConfiguration()
        {
            if (this.configManager == null)
            {
                throw new InvalidOperationException("The areas were not loaded through a config manager, so they cannot be saved.");
            }
            XElement xml = new XElement("Areas", this.areas.Select(a => new XElement("Area", new XAttribute("Name", a.Name),
                a.DiagnosticsCategories.Select(c => new XElement("Category", new XAttribute("Name", c.Name),
                    new XAttribute("EventSeverity", c.EventSeverity), new XAttribute("TraceSeverity", c.TraceSeverity))))));
            this.configManager.SetInPropertyBag(ConfigKey, xml.ToString(SaveOptions.DisableFormatting));
        }

        public IEnumerator<DiagnosticsArea> GetEnumerator()
        {
            return this.areas.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return this.GetEnumerator();
        }
    }
}
