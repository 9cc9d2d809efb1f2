using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Zenvera.SharePoint.Common.Logging
{
    /// <summary>
    /// A named diagnostics area and its categories.
    /// </summary>
    public class DiagnosticsArea
    {
        public DiagnosticsArea(string name)
        {
            this.Name = name;
            this.DiagnosticsCategories = new DiagnosticsCategoryCollection();
        }

        public string Name { get; private set; }

        public DiagnosticsCategoryCollection DiagnosticsCategories { get; private set; }
    }

    /// <summary>
    /// The categories of an area, found by name without regard to case.
    /// </summary>
    public class DiagnosticsCategoryCollection : IEnumerable<DiagnosticsCategory>
    {
        private readonly List<DiagnosticsCategory> categories = new List<DiagnosticsCategory>();

        public int Count
        {
            get { return this.categories.Count; }
        }

        /// <summary>
        /// The category with this name, or null.
        /// </summary>
        public DiagnosticsCategory this[string name]
        {
            get { return this.categories.FirstOrDefault(c => string.Equals(c.Name, name, StringComparison.OrdinalIgnoreCase)); }
        }

        /// <summary>
        /// True when a category of the same name is in the collection.
        /// </summary>
        public bool Contains(DiagnosticsCategory category)
        {
            return this[category.Name] != null;
        }

        public void Add(DiagnosticsCategory category)
        {
            this.categories.Add(category);
        }

        public void Remove(DiagnosticsCategory category)
        {
            this.categories.Remove(category);
        }

        public IEnumerator<DiagnosticsCategory> GetEnumerator()
        {
            return this.categories.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return this.GetEnumerator();
        }
    }
}
