// Stand-in for SharePoint (assembly Microsoft.SharePoint): fields (columns), their values and
// content types. Custom field types are created from the field type definitions
// (TEMPLATE/XML/fldtypes*.xml) in the hive. Not SharePoint's own code; see the README.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security;
using System.Xml.Linq;
using Microsoft.SharePoint.WebControls;

namespace Microsoft.SharePoint
{
    /// <summary>
    /// Models SharePoint columns in memory. SPFieldCollection wraps a list that it shares with its
    /// list or content type. Create picks the field class for a type name: a built-in type maps to
    /// a class through a switch, and a custom type is looked up in fldtypes*.xml under the hive and
    /// built by reflection. Each field class turns stored values into value objects through
    /// GetFieldValue and FromStored, and back through StoredForm. Content type ids are hex strings
    /// compared without regard to case, and a list with exactly one content type gets every added
    /// field in that type too.
    /// </summary>
    public enum SPFieldType
    {
        Invalid = 0,
        Integer = 1,
        Text = 2,
        Note = 3,
        DateTime = 4,
        Counter = 5,
        Choice = 6,
        Lookup = 7,
        Boolean = 8,
        Number = 9,
        Currency = 10,
        URL = 11,
        Computed = 12,
        Threading = 13,
        Guid = 14,
        MultiChoice = 15,
        GridChoice = 16,
        Calculated = 17,
        File = 18,
        Attachments = 19,
        User = 20,
        Recurrence = 21,
        CrossProjectLink = 22,
        ModStat = 23,
        Error = 24,
        ContentTypeId = 25,
        PageSeparator = 26,
        ThreadIndex = 27,
        WorkflowStatus = 28,
        AllDayEvent = 29,
        WorkflowEventType = 30
    }

    public class SPFieldValidationException : SPException
    {
        public SPFieldValidationException(string message) : base(message)
        {
        }
    }

    public class SPField
    {
        private readonly SPFieldCollection fields;
        private string typeAsString;

        public SPField(SPFieldCollection fields, string fieldName) : this(fields, SPFieldType.Text.ToString(), fieldName)
        {
            this.InternalName = fieldName;
            SPField existing = fields == null ? null : fields.TryGetFieldByStaticName(fieldName);
            if (existing != null)
            {
                this.CopyFrom(existing);
            }
        }

        public SPField(SPFieldCollection fields, string typeName, string displayName)
        {
            this.fields = fields;
            this.typeAsString = typeName;
            this.Title = displayName;
            this.InternalName = SPFieldCollection.EncodeName(displayName);
            this.Id = Guid.NewGuid();
            this.SourceId = string.Empty;
        }

        private void CopyFrom(SPField other)
        {
            this.Id = other.Id;
            this.typeAsString = other.typeAsString;
            this.Title = other.Title;
            this.Required = other.Required;
            this.Hidden = other.Hidden;
            this.ReadOnlyField = other.ReadOnlyField;
            this.Description = other.Description;
            this.DefaultValue = other.DefaultValue;
            this.SourceId = other.SourceId;
        }

        public Guid Id { get; internal set; }

        public string InternalName { get; internal set; }

        public string StaticName
        {
            get { return this.InternalName; }
        }

        public string Title { get; set; }

        public string TypeAsString
        {
            get { return this.typeAsString; }
        }

        /// <summary>The built-in type; a custom type reports the type it derives from.</summary>
        public SPFieldType Type
        {
            get
            {
                SPFieldType type;
                if (Enum.TryParse(this.typeAsString, out type))
                {
                    return type;
                }
                SPFieldTypeDefinition custom = SPFieldTypeDefinition.Find(this.typeAsString);
                return custom != null && Enum.TryParse(custom.ParentType, out type) ? type : SPFieldType.Invalid;
            }
        }

        /// <summary>
        /// Returns the type's internal name, such as "Text", whereas SharePoint gives the type's
        /// user-facing display name here.
        /// </summary>
        public string TypeDisplayName
        {
            get { return this.typeAsString; }
        }

        public bool Required { get; set; }

        public bool Hidden { get; set; }

        public bool ReadOnlyField { get; set; }

        public bool Indexed { get; set; }

        public bool Sealed { get; set; }

        public string Description { get; set; }

        public string DefaultValue { get; set; }

        public string Group { get; set; }

        /// <summary>"{list id}" for a column a list (such as a survey question) made itself.</summary>
        public string SourceId { get; internal set; }

        public SPList ParentList
        {
            get { return this.fields == null ? null : this.fields.List; }
        }

        internal SPFieldCollection Collection
        {
            get { return this.fields; }
        }

        public virtual string SchemaXml
        {
            get
            {
                XElement field = new XElement("Field",
                    new XAttribute("ID", this.Id.ToString("B")),
                    new XAttribute("Type", this.typeAsString),
                    new XAttribute("Name", this.InternalName),
                    new XAttribute("StaticName", this.InternalName),
                    new XAttribute("DisplayName", this.Title ?? string.Empty),
                    new XAttribute("Required", this.Required ? "TRUE" : "FALSE"));
                if (!string.IsNullOrEmpty(this.SourceId))
                {
                    field.Add(new XAttribute("SourceID", this.SourceId));
                }
                this.AddSchema(field);
                return field.ToString(SaveOptions.DisableFormatting);
            }
        }

        internal virtual void AddSchema(XElement field)
        {
        }

        /// <summary>Built-in columns are edited as text on the stand-in's forms.</summary>
        public virtual BaseFieldControl FieldRenderingControl
        {
            get { return new TextField { FieldName = this.InternalName }; }
        }

        /// <summary>The value object for a stored value.</summary>
        public virtual object GetFieldValue(string value)
        {
            return this.Type == SPFieldType.ContentTypeId && value.Length > 0 ? (object)new SPContentTypeId(value) : value;
        }

        internal object FromStored(object stored)
        {
            if (stored == null)
            {
                return null;
            }
            string text = stored as string;
            return text != null ? this.GetFieldValue(text) : this.FromStoredObject(stored);
        }

        internal virtual object FromStoredObject(object stored)
        {
            return stored;
        }

        /// <summary>The form a value is saved in.</summary>
        internal virtual object StoredForm(object value)
        {
            return value;
        }

        public virtual string GetFieldValueAsText(object value)
        {
            return value == null ? string.Empty : Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        public virtual string GetValidatedString(object value)
        {
            string text = value == null ? string.Empty : Convert.ToString(value, CultureInfo.InvariantCulture);
            if (this.Required && text.Length == 0)
            {
                throw new SPFieldValidationException("You must specify a value for this required field.");
            }
            return text;
        }

        /// <summary>
        /// This has an empty body, so nothing is saved; in SharePoint, Update writes the field's
        /// changed settings to the content database.
        /// </summary>
        public virtual void Update()
        {
        }

        public void Delete()
        {
            if (this.fields != null)
            {
                this.fields.Remove(this);
            }
        }
    }

    public class SPFieldText : SPField
    {
        public SPFieldText(SPFieldCollection fields, string fieldName) : base(fields, fieldName)
        {
        }

        public SPFieldText(SPFieldCollection fields, string typeName, string displayName) : base(fields, typeName, displayName)
        {
        }

        /// <summary>
        /// This defaults to 0 and is never compared with a value here, whereas SharePoint's
        /// single-line text column defaults to 255.
        /// </summary>
        public int MaxLength { get; set; }
    }

    public class SPFieldMultiLineText : SPField
    {
        public SPFieldMultiLineText(SPFieldCollection fields, string typeName, string displayName) : base(fields, typeName, displayName)
        {
        }

        public bool RichText { get; set; }

        public int NumberOfLines { get; set; }
    }

    public class SPFieldNumber : SPField
    {
        public SPFieldNumber(SPFieldCollection fields, string typeName, string displayName) : base(fields, typeName, displayName)
        {
        }

        public override object GetFieldValue(string value)
        {
            return value.Length == 0 ? null : (object)double.Parse(value, CultureInfo.InvariantCulture);
        }

        internal override object FromStoredObject(object stored)
        {
            return Convert.ToDouble(stored, CultureInfo.InvariantCulture);
        }

        internal override object StoredForm(object value)
        {
            if (value == null || (value is string && ((string)value).Length == 0))
            {
                return null;
            }
            return Convert.ToDouble(value, CultureInfo.InvariantCulture);
        }

        public double MinimumValue { get; set; }

        public double MaximumValue { get; set; }
    }

    public class SPFieldBoolean : SPField
    {
        public SPFieldBoolean(SPFieldCollection fields, string typeName, string displayName) : base(fields, typeName, displayName)
        {
        }

        public override object GetFieldValue(string value)
        {
            return value.Length == 0 ? null : (object)(value == "1" || string.Equals(value, "true", StringComparison.OrdinalIgnoreCase));
        }

        internal override object StoredForm(object value)
        {
            return value is string ? this.GetFieldValue((string)value) : value;
        }
    }

    public class SPFieldDateTime : SPField
    {
        public SPFieldDateTime(SPFieldCollection fields, string typeName, string displayName) : base(fields, typeName, displayName)
        {
        }

        public override object GetFieldValue(string value)
        {
            return value.Length == 0 ? null : (object)DateTime.Parse(value, CultureInfo.InvariantCulture);
        }

        internal override object StoredForm(object value)
        {
            return value is string ? this.GetFieldValue((string)value) : value;
        }
    }

    public class SPFieldChoice : SPField
    {
        private readonly StringCollection choices = new StringCollection();

        public SPFieldChoice(SPFieldCollection fields, string typeName, string displayName) : base(fields, typeName, displayName)
        {
        }

        public StringCollection Choices
        {
            get { return this.choices; }
        }

        internal override void AddSchema(XElement field)
        {
            field.Add(new XElement("CHOICES", this.choices.Cast<string>().Select(c => new XElement("CHOICE", c))));
        }
    }

    public class SPFieldLookup : SPField
    {
        public SPFieldLookup(SPFieldCollection fields, string typeName, string displayName) : base(fields, typeName, displayName)
        {
        }

        public string LookupList { get; set; }

        public string LookupField { get; set; }

        internal override object StoredForm(object value)
        {
            SPFieldLookupValue lookup = value as SPFieldLookupValue;
            return lookup != null ? lookup.ToString() : value;
        }
    }

    public class SPFieldUser : SPFieldLookup
    {
        public SPFieldUser(SPFieldCollection fields, string typeName, string displayName) : base(fields, typeName, displayName)
        {
        }

        internal override object StoredForm(object value)
        {
            SPUser user = value as SPUser;
            return user != null ? user.ID + ";#" + user.Name : base.StoredForm(value);
        }
    }

    public class SPFieldUrl : SPField
    {
        public SPFieldUrl(SPFieldCollection fields, string typeName, string displayName) : base(fields, typeName, displayName)
        {
        }

        internal override object StoredForm(object value)
        {
            SPFieldUrlValue url = value as SPFieldUrlValue;
            return url != null ? url.ToString() : value;
        }
    }

    public class SPFieldCalculated : SPField
    {
        public SPFieldCalculated(SPFieldCollection fields, string typeName, string displayName) : base(fields, typeName, displayName)
        {
        }

        /// <summary>
        /// The formula is only kept, and nothing here computes a value from it; SharePoint
        /// calculates the column's value from the formula.
        /// </summary>
        public string Formula { get; set; }
    }

    /// <summary>A field whose value is several texts, stored as ";#a;#b;#".</summary>
    public class SPFieldMultiColumn : SPField
    {
        public SPFieldMultiColumn(SPFieldCollection fields, string fieldName) : base(fields, fieldName)
        {
        }

        public SPFieldMultiColumn(SPFieldCollection fields, string typeName, string displayName) : base(fields, typeName, displayName)
        {
        }

        public override object GetFieldValue(string value)
        {
            return new SPFieldMultiColumnValue(value);
        }

        internal override object StoredForm(object value)
        {
            return value == null ? null : value.ToString();
        }
    }

    public class SPFieldMultiColumnValue
    {
        private const string Delimiter = ";#";
        private readonly List<string> values;

        public SPFieldMultiColumnValue()
        {
            this.values = new List<string>();
        }

        /// <summary>A value of this many empty texts.</summary>
        public SPFieldMultiColumnValue(int numberOfFields)
        {
            this.values = Enumerable.Repeat(string.Empty, numberOfFields).ToList();
        }

        /// <summary>Parses ";#a;#b;#" (or "a;#b"); empty parts between delimiters are kept.</summary>
        public SPFieldMultiColumnValue(string value)
        {
            this.values = new List<string>();
            if (string.IsNullOrEmpty(value))
            {
                return;
            }
            if (value.StartsWith(Delimiter, StringComparison.Ordinal))
            {
                value = value.Substring(Delimiter.Length);
            }
            if (value.EndsWith(Delimiter, StringComparison.Ordinal))
            {
                value = value.Substring(0, value.Length - Delimiter.Length);
            }
            this.values.AddRange(value.Split(new string[] { Delimiter }, StringSplitOptions.None));
        }

        public int Count
        {
            get { return this.values.Count; }
        }

        public string this[int index]
        {
            get { return this.values[index]; }
            set { this.values[index] = value; }
        }

        public void Add(string value)
        {
            this.values.Add(value);
        }

        public override string ToString()
        {
            return this.values.Count == 0 ? string.Empty : Delimiter + string.Join(Delimiter, this.values) + Delimiter;
        }
    }

    public class SPFieldLookupValue
    {
        public SPFieldLookupValue()
        {
        }

        public SPFieldLookupValue(int lookupId, string lookupValue)
        {
            this.LookupId = lookupId;
            this.LookupValue = lookupValue;
        }

        /// <summary>Parses "id;#text".</summary>
        public SPFieldLookupValue(string fieldValue)
        {
            if (string.IsNullOrEmpty(fieldValue))
            {
                return;
            }
            int split = fieldValue.IndexOf(";#", StringComparison.Ordinal);
            if (split < 0)
            {
                this.LookupValue = fieldValue;
                return;
            }
            this.LookupId = int.Parse(fieldValue.Substring(0, split), CultureInfo.InvariantCulture);
            this.LookupValue = fieldValue.Substring(split + 2);
        }

        public int LookupId { get; set; }

        public string LookupValue { get; set; }

        public override string ToString()
        {
            return this.LookupId + ";#" + this.LookupValue;
        }
    }

    public class SPFieldUserValue : SPFieldLookupValue
    {
        private readonly SPWeb web;

        public SPFieldUserValue(SPWeb web, string fieldValue) : base(fieldValue)
        {
            this.web = web;
        }

        public SPFieldUserValue(SPWeb web, int lookupId, string lookupValue) : base(lookupId, lookupValue)
        {
            this.web = web;
        }

        /// <summary>The user the value points at, or null when the id is not a user of the site collection.</summary>
        public SPUser User
        {
            get { return this.web.Site.users.FirstOrDefault(u => u.ID == this.LookupId); }
        }
    }

    /// <summary>A link value: "url, description".</summary>
    public class SPFieldUrlValue
    {
        public SPFieldUrlValue()
        {
        }

        public SPFieldUrlValue(string fieldValue)
        {
            if (string.IsNullOrEmpty(fieldValue))
            {
                return;
            }
            int split = fieldValue.IndexOf(", ", StringComparison.Ordinal);
            this.Url = split < 0 ? fieldValue : fieldValue.Substring(0, split);
            this.Description = split < 0 ? fieldValue : fieldValue.Substring(split + 2);
        }

        public string Url { get; set; }

        public string Description { get; set; }

        public override string ToString()
        {
            return this.Url + ", " + this.Description;
        }
    }

    /// <summary>A custom field type as its fldtypes*.xml defines it.</summary>
    internal sealed class SPFieldTypeDefinition
    {
        internal string TypeName;
        internal string ParentType;
        internal string FieldTypeClass;

        internal static SPFieldTypeDefinition Find(string typeName)
        {
            string folder;
            try
            {
                folder = StandIn.HivePath("TEMPLATE/XML");
            }
            catch (InvalidOperationException)
            {
                return null;
            }
            if (!Directory.Exists(folder))
            {
                return null;
            }
            foreach (string file in Directory.GetFiles(folder, "fldtypes*.xml"))
            {
                foreach (XElement type in XElement.Load(file).Elements("FieldType"))
                {
                    Func<string, string> value = name => type.Elements("Field").Where(f => (string)f.Attribute("Name") == name).Select(f => f.Value).FirstOrDefault();
                    if (value("TypeName") == typeName)
                    {
                        return new SPFieldTypeDefinition { TypeName = typeName, ParentType = value("ParentType"), FieldTypeClass = value("FieldTypeClass") };
                    }
                }
            }
            return null;
        }
    }

    public sealed class SPFieldCollection : IEnumerable<SPField>
    {
        private readonly List<SPField> fields;
        private readonly SPList list;
        private readonly SPWeb web;

        internal SPFieldCollection(List<SPField> fields, SPList list, SPWeb web)
        {
            this.fields = fields;
            this.list = list;
            this.web = web;
        }

        public SPList List
        {
            get { return this.list; }
        }

        public SPWeb Web
        {
            get { return this.web; }
        }

        public int Count
        {
            get { return this.fields.Count; }
        }

        /// <summary>SharePoint's internal name for a display name: spaces become _x0020_, at most 32 characters.</summary>
        internal static string EncodeName(string displayName)
        {
            // Only spaces are escaped here; SharePoint also escapes other characters that are not
            // valid in an internal name, in the same _xHHHH_ form.
            string name = (displayName ?? string.Empty).Replace(" ", "_x0020_");
            return name.Length > 32 ? name.Substring(0, 32) : name;
        }

        public SPField this[int index]
        {
            get { return this.fields[index]; }
        }

        public SPField this[string displayName]
        {
            get { return this.GetField(displayName); }
        }

        public SPField this[Guid id]
        {
            get
            {
                SPField field = this.fields.FirstOrDefault(f => f.Id == id);
                if (field == null)
                {
                    throw new ArgumentException("Value does not fall within the expected range.");
                }
                return field;
            }
        }

        /// <summary>The field with this internal, static or display name.</summary>
        public SPField GetField(string strName)
        {
            SPField field = this.fields.FirstOrDefault(f => string.Equals(f.InternalName, strName, StringComparison.OrdinalIgnoreCase))
                ?? this.fields.FirstOrDefault(f => string.Equals(f.Title, strName, StringComparison.OrdinalIgnoreCase));
            if (field == null)
            {
                throw new ArgumentException("Value does not fall within the expected range.");
            }
            return field;
        }

        public SPField GetFieldByInternalName(string strName)
        {
            SPField field = this.fields.FirstOrDefault(f => string.Equals(f.InternalName, strName, StringComparison.OrdinalIgnoreCase));
            if (field == null)
            {
                throw new ArgumentException("Value does not fall within the expected range.");
            }
            return field;
        }

        public SPField TryGetFieldByStaticName(string staticName)
        {
            return this.fields.FirstOrDefault(f => string.Equals(f.StaticName, staticName, StringComparison.OrdinalIgnoreCase));
        }

        public bool ContainsField(string fieldName)
        {
            return this.fields.Any(f => string.Equals(f.InternalName, fieldName, StringComparison.OrdinalIgnoreCase)
                || string.Equals(f.Title, fieldName, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>Adds a field of a built-in type and returns its internal name.</summary>
        public string Add(string strDisplayName, SPFieldType type, bool bRequired)
        {
            SPField field = Create(this, type.ToString(), strDisplayName);
            field.Required = bRequired;
            return this.Add(field);
        }

        public string Add(SPField field)
        {
            string name = field.InternalName;
            for (int i = 1; this.fields.Any(f => string.Equals(f.InternalName, name, StringComparison.OrdinalIgnoreCase)); i++)
            {
                name = field.InternalName + i.ToString(CultureInfo.InvariantCulture);
            }
            field.InternalName = name;
            if (this.list != null && this.list.BaseType == SPBaseType.Survey)
            {
                field.SourceId = this.list.ID.ToString("B");
            }
            this.AddToList(field);
            return name;
        }

        /// <summary>Adds a field; a list with a single content type (as a survey) gets it in that type too.</summary>
        private void AddToList(SPField field)
        {
            this.fields.Add(field);
            if (this.list != null && this.list.contentTypes.Count == 1)
            {
                this.list.contentTypes[0].fieldLinks.Add(field);
            }
        }

        /// <summary>Adds a field from its schema (&lt;Field Type= Name= DisplayName= ...&gt;) and returns its internal name.</summary>
        public string AddFieldAsXml(string strXml)
        {
            XElement schema = XElement.Parse(strXml);
            SPField field = Create(this, (string)schema.Attribute("Type"), (string)schema.Attribute("DisplayName") ?? (string)schema.Attribute("Name"));
            ApplySchema(field, schema);
            this.AddToList(field);
            return field.InternalName;
        }

        internal static void ApplySchema(SPField field, XElement schema)
        {
            string name = (string)schema.Attribute("Name") ?? (string)schema.Attribute("StaticName");
            if (name != null)
            {
                field.InternalName = name;
            }
            if (schema.Attribute("ID") != null)
            {
                field.Id = new Guid((string)schema.Attribute("ID"));
            }
            field.Required = string.Equals((string)schema.Attribute("Required"), "TRUE", StringComparison.OrdinalIgnoreCase);
            field.Hidden = string.Equals((string)schema.Attribute("Hidden"), "TRUE", StringComparison.OrdinalIgnoreCase);
            field.ReadOnlyField = string.Equals((string)schema.Attribute("ReadOnly"), "TRUE", StringComparison.OrdinalIgnoreCase);
            field.Description = (string)schema.Attribute("Description");
            field.Group = (string)schema.Attribute("Group");
            if (schema.Element(schema.Name.Namespace + "Default") != null)
            {
                field.DefaultValue = schema.Element(schema.Name.Namespace + "Default").Value;
            }
            SPFieldChoice choice = field as SPFieldChoice;
            if (choice != null)
            {
                foreach (XElement c in schema.Descendants(schema.Name.Namespace + "CHOICE"))
                {
                    choice.Choices.Add(c.Value);
                }
            }
        }

        /// <summary>A field object of the class that serves the type: built in, or a custom field type's class.</summary>
        internal static SPField Create(SPFieldCollection fields, string typeName, string displayName)
        {
            SPFieldType type;
            if (!Enum.TryParse(typeName, out type))
            {
                SPFieldTypeDefinition custom = SPFieldTypeDefinition.Find(typeName);
                if (custom == null)
                {
                    throw new SPException("Field type " + typeName + " is not installed properly.");
                }
                int comma = custom.FieldTypeClass.IndexOf(',');
                Type fieldClass = SPFeatureDefinition.ResolveType(custom.FieldTypeClass.Substring(comma + 1).Trim(), custom.FieldTypeClass.Substring(0, comma).Trim());
                return (SPField)Activator.CreateInstance(fieldClass, fields, typeName, displayName);
            }
            switch (type)
            {
                case SPFieldType.Number:
                case SPFieldType.Integer:
                case SPFieldType.Counter:
                case SPFieldType.Currency:
                    return new SPFieldNumber(fields, typeName, displayName);
                case SPFieldType.Note:
                    return new SPFieldMultiLineText(fields, typeName, displayName);
                case SPFieldType.Boolean:
                    return new SPFieldBoolean(fields, typeName, displayName);
                case SPFieldType.DateTime:
                    return new SPFieldDateTime(fields, typeName, displayName);
                case SPFieldType.Choice:
                case SPFieldType.MultiChoice:
                case SPFieldType.GridChoice:
                    return new SPFieldChoice(fields, typeName, displayName);
                case SPFieldType.Lookup:
                    return new SPFieldLookup(fields, typeName, displayName);
                case SPFieldType.User:
                    return new SPFieldUser(fields, typeName, displayName);
                case SPFieldType.URL:
                    return new SPFieldUrl(fields, typeName, displayName);
                case SPFieldType.Calculated:
                    return new SPFieldCalculated(fields, typeName, displayName);
                case SPFieldType.Text:
                    return new SPFieldText(fields, typeName, displayName);
                default:
                    return new SPField(fields, typeName, displayName);
            }
        }

        internal void Remove(SPField field)
        {
            this.fields.Remove(field);
        }

        public void Delete(string strName)
        {
            this.fields.Remove(this.GetFieldByInternalName(strName));
        }

        public IEnumerator<SPField> GetEnumerator()
        {
            return this.fields.ToList().GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return this.GetEnumerator();
        }
    }

    [Serializable]
    public struct SPContentTypeId : IComparable<SPContentTypeId>
    {
        private readonly string id;

        public SPContentTypeId(string id)
        {
            // Only the 0x prefix is checked here; SharePoint also rejects an id that contains
            // characters that are not hexadecimal digits.
            if (id == null || !id.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
            {
                throw new ArgumentException("The content type id " + id + " is not valid.");
            }
            this.id = "0x" + id.Substring(2).ToUpperInvariant();
        }

        public static readonly SPContentTypeId Empty = default(SPContentTypeId);

        /// <summary>The id without its last part: "00" plus a GUID, or two hex digits.</summary>
        public SPContentTypeId Parent
        {
            get
            {
                if (this.id == null || this.id.Length <= 2)
                {
                    return this;
                }
                int cut = this.id.Length >= 38 && this.id.Substring(this.id.Length - 34, 2) == "00" ? 34 : 2;
                return new SPContentTypeId(this.id.Substring(0, this.id.Length - cut));
            }
        }

        public bool IsChildOf(SPContentTypeId parent)
        {
            return this.id != null && parent.id != null && this.id.StartsWith(parent.id, StringComparison.OrdinalIgnoreCase);
        }

        public int CompareTo(SPContentTypeId other)
        {
            return string.Compare(this.id ?? string.Empty, other.id ?? string.Empty, StringComparison.OrdinalIgnoreCase);
        }

        public override bool Equals(object obj)
        {
            return obj is SPContentTypeId && this.CompareTo((SPContentTypeId)obj) == 0;
        }

        public override int GetHashCode()
        {
            return (this.id ?? string.Empty).ToUpperInvariant().GetHashCode();
        }

        public static bool operator ==(SPContentTypeId a, SPContentTypeId b)
        {
            return a.Equals(b);
        }

        public static bool operator !=(SPContentTypeId a, SPContentTypeId b)
        {
            return !a.Equals(b);
        }

        public override string ToString()
        {
            return this.id ?? string.Empty;
        }
    }

    public static class SPBuiltInContentTypeId
    {
        public static readonly SPContentTypeId System = new SPContentTypeId("0x");
        public static readonly SPContentTypeId Item = new SPContentTypeId("0x01");
        public static readonly SPContentTypeId Document = new SPContentTypeId("0x0101");
        public static readonly SPContentTypeId Folder = new SPContentTypeId("0x0120");
    }

    public class SPContentType
    {
        private readonly SPWeb parentWeb;
        private readonly SPList parentList;
        internal readonly List<SPField> fieldLinks = new List<SPField>();

        internal SPContentType(SPContentTypeId id, string name, string group, SPWeb parentWeb, SPList parentList)
        {
            this.Id = id;
            this.Name = name;
            this.Group = group;
            this.parentWeb = parentWeb;
            this.parentList = parentList;
        }

        public SPContentTypeId Id { get; private set; }

        public string Name { get; set; }

        public string Group { get; set; }

        public string Description { get; set; }

        public bool Hidden { get; set; }

        public bool ReadOnly { get; set; }

        public bool Sealed { get; set; }

        public SPWeb ParentWeb
        {
            get { return this.parentWeb; }
        }

        public SPList ParentList
        {
            get { return this.parentList; }
        }

        /// <summary>The content type this one derives from: for a list's type, the site type it was made from.</summary>
        public SPContentType Parent
        {
            get
            {
                SPContentTypeId parentId = this.Id.Parent;
                return this.parentWeb.AvailableContentTypeList().FirstOrDefault(ct => ct.Id == parentId)
                    ?? this.parentWeb.AvailableContentTypeList().Where(ct => this.Id.IsChildOf(ct.Id) && ct.Id != this.Id).OrderByDescending(ct => ct.Id.ToString().Length).FirstOrDefault();
            }
        }

        public SPFieldCollection Fields
        {
            get { return new SPFieldCollection(this.fieldLinks, this.parentList, this.parentWeb); }
        }

        /// <summary>
        /// Both Update overloads have empty bodies, so nothing is saved or pushed down. In
        /// SharePoint, Update saves the content type, and with updateChildren true it also carries
        /// the changes to the types derived from it.
        /// </summary>
        public void Update()
        {
        }

        public void Update(bool updateChildren)
        {
        }
    }

    public sealed class SPContentTypeCollection : IEnumerable<SPContentType>
    {
        private readonly List<SPContentType> contentTypes;
        private readonly SPList list;
        private readonly SPWeb web;

        internal SPContentTypeCollection(List<SPContentType> contentTypes, SPList list, SPWeb web)
        {
            this.contentTypes = contentTypes;
            this.list = list;
            this.web = web;
        }

        public int Count
        {
            get { return this.contentTypes.Count; }
        }

        public SPContentType this[int index]
        {
            get { return this.contentTypes[index]; }
        }

        /// <summary>The content type with this id, or null.</summary>
        public SPContentType this[SPContentTypeId id]
        {
            get { return this.contentTypes.FirstOrDefault(ct => ct.Id == id); }
        }

        /// <summary>The content type with this name, or null.</summary>
        public SPContentType this[string name]
        {
            get { return this.contentTypes.FirstOrDefault(ct => string.Equals(ct.Name, name, StringComparison.OrdinalIgnoreCase)); }
        }

        public SPContentTypeId BestMatch(SPContentTypeId id)
        {
            SPContentType best = this.contentTypes.Where(ct => id.IsChildOf(ct.Id) || ct.Id.IsChildOf(id)).OrderBy(ct => Math.Abs(ct.Id.ToString().Length - id.ToString().Length)).FirstOrDefault();
            return best == null ? SPContentTypeId.Empty : best.Id;
        }

        /// <summary>Adds a content type; to a list, as the list's own child of the given type.</summary>
        public SPContentType Add(SPContentType contentType)
        {
            SPContentType added = this.list == null ? contentType : SPListTemplates.ListCopy(contentType, this.list);
            this.contentTypes.Add(added);
            return added;
        }

        public IEnumerator<SPContentType> GetEnumerator()
        {
            return this.contentTypes.ToList().GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return this.GetEnumerator();
        }
    }
}
