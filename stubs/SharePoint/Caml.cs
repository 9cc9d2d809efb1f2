// Stand-in for SharePoint (assembly Microsoft.SharePoint): list queries. The CAML the code sends
// (Where with And/Or, Eq, Neq, Gt, Geq, Lt, Leq, BeginsWith, Contains, IsNull, IsNotNull, In;
// OrderBy; RowLimit) is evaluated over the list's items. Not SharePoint's own code; see the README.
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;

namespace Microsoft.SharePoint
{
    public class SPQuery
    {
        public SPQuery()
        {
            this.Query = string.Empty;
        }

        public string Query { get; set; }

        public string ViewFields { get; set; }

        public string ViewAttributes { get; set; }

        public uint RowLimit { get; set; }

        public SPFolder Folder { get; set; }

        public bool ViewFieldsOnly { get; set; }

        public bool IncludeMandatoryColumns { get; set; }
    }

    public sealed class SPSiteDataQuery
    {
        public SPSiteDataQuery()
        {
            this.Query = string.Empty;
        }

        public string Query { get; set; }

        public string Lists { get; set; }

        public string Webs { get; set; }

        public string ViewFields { get; set; }

        public uint RowLimit { get; set; }
    }

    public class SPQueryThrottledException : SPException
    {
        public SPQueryThrottledException(string message) : base(message)
        {
        }
    }

    internal static class SPCaml
    {
        private static XElement Parse(string caml)
        {
            return XElement.Parse("<Query>" + (caml ?? string.Empty) + "</Query>");
        }

        /// <summary>The list's items that the query's Where matches, ordered by its OrderBy, up to its RowLimit.</summary>
        internal static List<SPItemData> Select(SPList list, SPQuery query)
        {
            return Select(list, query.Query, query.RowLimit);
        }

        private static List<SPItemData> Select(SPList list, string caml, uint rowLimit)
        {
            XElement root = Parse(caml);
            XElement query = root.Element("Query") ?? root;
            XElement where = query.Element("Where");
            // Folder, ViewAttributes and ViewFields are not read in this stub: every non-folder
            // item of the list is matched whatever folder it sits in, unlike SharePoint, where a
            // query by default returns only the items and folders at the level of its folder
            // unless the view's Scope asks for more.
            IEnumerable<SPItemData> items = list.items.Where(i => !i.IsFolder).ToList();
            if (where != null)
            {
                XElement condition = where.Elements().Single();
                items = items.Where(i => Matches(new SPListItem(list, i), condition)).ToList();
            }
            XElement orderBy = query.Element("OrderBy");
            if (orderBy != null)
            {
                IOrderedEnumerable<SPItemData> ordered = null;
                foreach (XElement fieldRef in orderBy.Elements("FieldRef"))
                {
                    string name = (string)fieldRef.Attribute("Name");
                    bool ascending = !string.Equals((string)fieldRef.Attribute("Ascending"), "FALSE", StringComparison.OrdinalIgnoreCase);
                    Func<SPItemData, object> key = i => SortKey(new SPListItem(list, i).RawValue(name));
                    if (ordered == null)
                    {
                        ordered = ascending ? items.OrderBy(key, Comparer.Instance) : items.OrderByDescending(key, Comparer.Instance);
                    }
                    else
                    {
                        ordered = ascending ? ordered.ThenBy(key, Comparer.Instance) : ordered.ThenByDescending(key, Comparer.Instance);
                    }
                }
                if (ordered != null)
                {
                    items = ordered;
                }
            }
            List<SPItemData> result = items.ToList();
            return rowLimit > 0 ? result.Take((int)rowLimit).ToList() : result;
        }

        private sealed class Comparer : IComparer<object>
        {
            internal static readonly Comparer Instance = new Comparer();

            public int Compare(object x, object y)
            {
                if (x == null || y == null)
                {
                    return x == null ? (y == null ? 0 : -1) : 1;
                }
                if (x is double && y is double)
                {
                    return ((double)x).CompareTo((double)y);
                }
                if (x is DateTime && y is DateTime)
                {
                    return ((DateTime)x).CompareTo((DateTime)y);
                }
                return string.Compare(x.ToString(), y.ToString(), StringComparison.OrdinalIgnoreCase);
            }
        }

        private static object SortKey(object value)
        {
            if (value is int || value is double || value is float || value is long || value is short)
            {
                return Convert.ToDouble(value, CultureInfo.InvariantCulture);
            }
            return value is DateTime ? value : (value == null ? null : Text(value));
        }

        /// <summary>A stored value in the text form CAML compares.</summary>
        private static string Text(object value)
        {
            if (value == null)
            {
                return null;
            }
            if (value is bool)
            {
                return (bool)value ? "1" : "0";
            }
            if (value is DateTime)
            {
                return ((DateTime)value).ToString("s", CultureInfo.InvariantCulture);
            }
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        private static bool Matches(SPListItem item, XElement condition)
        {
            string op = condition.Name.LocalName;
            if (op == "And")
            {
                return condition.Elements().All(c => Matches(item, c));
            }
            if (op == "Or")
            {
                return condition.Elements().Any(c => Matches(item, c));
            }
            XElement fieldRef = condition.Element("FieldRef");
            string name = (string)fieldRef.Attribute("Name");
            object stored = item.RawValue(name);
            bool lookupId = string.Equals((string)fieldRef.Attribute("LookupId"), "TRUE", StringComparison.OrdinalIgnoreCase);
            string actual = Text(stored);
            if (actual != null && lookupId && actual.Contains(";#"))
            {
                actual = actual.Substring(0, actual.IndexOf(";#", StringComparison.Ordinal));
            }
            if (op == "IsNull")
            {
                return string.IsNullOrEmpty(actual);
            }
            if (op == "IsNotNull")
            {
                return !string.IsNullOrEmpty(actual);
            }
            if (op == "In")
            {
                return condition.Element("Values").Elements("Value").Any(v => Compare(actual, v) == 0);
            }
            XElement value = condition.Element("Value");
            if (actual == null)
            {
                return op == "Neq";
            }
            switch (op)
            {
                case "Eq": return Compare(actual, value) == 0;
                case "Neq": return Compare(actual, value) != 0;
                case "Gt": return Compare(actual, value) > 0;
                case "Geq": return Compare(actual, value) >= 0;
                case "Lt": return Compare(actual, value) < 0;
                case "Leq": return Compare(actual, value) <= 0;
                case "BeginsWith": return actual.StartsWith(value.Value, StringComparison.OrdinalIgnoreCase);
                case "Contains": return actual.IndexOf(value.Value, StringComparison.OrdinalIgnoreCase) >= 0;
                // CAML operators that SharePoint evaluates, such as DateRangesOverlap or
                // Membership, throw here instead.
                default: throw new SPException("The CAML operator " + op + " is not supported.");
            }
        }

        /// <summary>Compares the item's text with a CAML Value by the Value's Type.</summary>
        private static int Compare(string actual, XElement value)
        {
            string type = (string)value.Attribute("Type") ?? "Text";
            // Offset attributes on Today, such as OffsetDays, are ignored in this stub, so the
            // value is always today's date, while SharePoint shifts it by the offset.
            string expected = value.Element("Today") != null ? DateTime.Today.ToString("s", CultureInfo.InvariantCulture) : value.Value;
            switch (type)
            {
                case "Number":
                case "Integer":
                case "Counter":
                case "Currency":
                    double a, b;
                    if (double.TryParse(actual, NumberStyles.Float, CultureInfo.InvariantCulture, out a) && double.TryParse(expected, NumberStyles.Float, CultureInfo.InvariantCulture, out b))
                    {
                        return a.CompareTo(b);
                    }
                    break;
                case "Boolean":
                    return (actual == "1" || string.Equals(actual, "true", StringComparison.OrdinalIgnoreCase)).CompareTo(expected == "1" || string.Equals(expected, "true", StringComparison.OrdinalIgnoreCase));
                // Both values are compared with their time of day in this stub, while SharePoint
                // compares only the date unless the Value asks for IncludeTimeValue.
                case "DateTime":
                    DateTime x, y;
                    if (DateTime.TryParse(actual, CultureInfo.InvariantCulture, DateTimeStyles.None, out x) && DateTime.TryParse(expected, CultureInfo.InvariantCulture, DateTimeStyles.None, out y))
                    {
                        return x.CompareTo(y);
                    }
                    break;
                case "Lookup":
                case "User":
                    if (actual.Contains(";#") && !expected.Contains(";#"))
                    {
                        actual = actual.Substring(actual.IndexOf(";#", StringComparison.Ordinal) + 2);
                    }
                    break;
            }
            return string.Compare(actual, expected, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>Runs a cross-list query over the web (and its sub webs where Webs asks), one row per matching item.</summary>
        internal static DataTable RunSiteDataQuery(SPWeb web, SPSiteDataQuery query)
        {
            XElement lists = XElement.Parse(string.IsNullOrEmpty(query.Lists) ? "<Lists/>" : query.Lists);
            XElement websScope = string.IsNullOrEmpty(query.Webs) ? null : XElement.Parse(query.Webs);
            string scope = websScope == null ? null : (string)websScope.Attribute("Scope");
            IEnumerable<SPWeb> webs = scope == "SiteCollection" ? web.Site.allWebs
                : scope == "Recursive" ? web.Site.allWebs.Where(w => SPSite.IsUnder(w.ServerRelativeUrl, web.ServerRelativeUrl))
                : new[] { web };
            List<string> viewFields = string.IsNullOrEmpty(query.ViewFields) ? new List<string>()
                : XElement.Parse("<ViewFields>" + query.ViewFields + "</ViewFields>").Elements("FieldRef").Select(f => (string)f.Attribute("Name")).ToList();
            DataTable table = new DataTable();
            table.Columns.Add("ListId");
            table.Columns.Add("WebId");
            table.Columns.Add("ID");
            foreach (string field in viewFields.Where(f => !table.Columns.Contains(f)))
            {
                table.Columns.Add(field);
            }
            List<Guid> listIds = lists.Elements("List").Select(l => new Guid((string)l.Attribute("ID"))).ToList();
            string serverTemplate = (string)lists.Attribute("ServerTemplate");
            string baseType = (string)lists.Attribute("BaseType");
            foreach (SPWeb w in webs.ToList())
            {
                foreach (SPList list in w.lists.ToList())
                {
                    if ((listIds.Count > 0 && !listIds.Contains(list.ID))
                        || (serverTemplate != null && ((int)list.BaseTemplate).ToString(CultureInfo.InvariantCulture) != serverTemplate)
                        || (baseType != null && ((int)list.BaseType).ToString(CultureInfo.InvariantCulture) != baseType))
                    {
                        continue;
                    }
                    foreach (SPItemData data in Select(list, query.Query, 0))
                    {
                        SPListItem item = new SPListItem(list, data);
                        DataRow row = table.NewRow();
                        row["ListId"] = list.ID.ToString("B").ToUpperInvariant();
                        row["WebId"] = w.ID.ToString("B").ToUpperInvariant();
                        row["ID"] = data.Id.ToString(CultureInfo.InvariantCulture);
                        foreach (string field in viewFields.Where(f => f != "ID"))
                        {
                            // A field a list does not have is written as an empty string here, and
                            // that list's items are still returned, while SharePoint leaves out
                            // such lists unless the FieldRef is marked Nullable.
                            string text = Text(item.RawValue(field));
                            bool lookupForm = field == "FileLeafRef" || field == "FileRef";
                            row[field] = text == null ? string.Empty : (lookupForm ? data.Id + ";#" + text : text);
                        }
                        table.Rows.Add(row);
                        if (query.RowLimit > 0 && table.Rows.Count >= query.RowLimit)
                        {
                            return table;
                        }
                    }
                }
            }
            return table;
        }
    }
}
