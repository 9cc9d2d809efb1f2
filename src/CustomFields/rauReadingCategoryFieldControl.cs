using System;
using System.Collections;
using System.Collections.Generic;
using System.Configuration;
using System.Text;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.WebControls;

using Zenvera.Service.Administration;
using Zenvera.Service.Helpers;

namespace Zenvera.Service.CustomFields
{
    /// <summary>
    /// Edit, new and display rendering for the reading category field. The value is a
    /// multi-column value with one part for each serviceConsts.ReadingCategoryFieldColumn: part 0
    /// holds the comma-wrapped column states, parts 1 to 39 the category's settings (business
    /// description, addressees, e-mail subjects and bodies, due and reminder days, owner, "is just
    /// a template").
    /// In New and Edit mode each part has an input, and each part that can be inherited has an
    /// "inherit" and a "lock" check box that give its column state. A column the parent category
    /// locked is shown inherited and cannot be changed. In Display mode each part is shown in a
    /// label, with the inherited mark for inherited parts.
    /// </summary>
    public class rauReadingCategoryFieldControl
        : BaseFieldControl
    {
        /// <summary>
        /// Trace details shared by all instances, under the Field Controls trace category.
        /// </summary>
        public static TraceDetails traceDetails = null;
        static object _lock = new object();
        private RAULogger rauLogger;

        /// <summary>
        /// Number of parts of the value, one for each ReadingCategoryFieldColumn.
        /// </summary>
        private static readonly int columnCount = Enum.GetNames(typeof(serviceConsts.ReadingCategoryFieldColumn)).Length;

        /// <summary>
        /// The field this control edits.
        /// </summary>
        public readonly rauReadingCategoryField _ParentField;

        /// <summary>
        /// Edit template controls, indexed by column: the value input (TextBox or CheckBox) and the
        /// inherit and lock check boxes. Entries stay null for columns that have none.
        /// </summary>
        private Control[] valueControls;
        private CheckBox[] inheritControls;
        private CheckBox[] lockControls;

        /// <summary>
        /// Display template labels, indexed by column.
        /// </summary>
        private Label[] displayLabels;

        /// <summary>
        /// The kind of input a column has.
        /// </summary>
        private enum ColumnKind
        {
            /// <summary>The column states themselves (part 0); no input.</summary>
            States,
            /// <summary>Free text in a TextBox "txt" + column name.</summary>
            Text,
            /// <summary>A whole number of 0 or more in a TextBox "txt" + column name.</summary>
            Number,
            /// <summary>"True" or "False" from a CheckBox "cb" + column name.</summary>
            YesNo,
            /// <summary>A placeholder part that is kept as stored; no input.</summary>
            Placeholder
        }

        /// <summary>
        /// A control for the given reading category field; rauReadingCategoryField.FieldRenderingControl
        /// sets its FieldName.
        /// </summary>
        public rauReadingCategoryFieldControl(rauReadingCategoryField field)
        {
            ServiceHelpers.InitialiseDiagnostics(this, ref _lock, ref traceDetails, ref this.rauLogger);
            this._ParentField = field;
        }

        #region Names

        /// <summary>
        /// New and Edit share one template, and Display uses the display template.
        /// </summary>
        protected override string DefaultTemplateName
        {
            get
            {
                if (this.ControlMode == SPControlMode.Display)
                {
                    return this.DisplayTemplateName;
                }

                return "rauReadingCategoryFieldControl";
            }
        }

        /// <summary>
        /// The rendering template of Display mode.
        /// </summary>
        public override string DisplayTemplateName
        {
            get
            {
                return "rauReadingCategoryDisplayFieldControl";
            }
            set
            {
                base.DisplayTemplateName = value;
            }
        }

        #endregion

        /// <summary>
        /// The label of the category this one inherits from, as the Inherits field control shows it
        /// (set by rauReadingCategoryInheritsFieldControl.Validate when the form is saved). When
        /// the business description (part 1) is left empty, this text is saved in its place.
        /// </summary>
        public string Description { get; set; }

        /// <summary>
        /// The reading category as an SPFieldMultiColumnValue of one part per
        /// ReadingCategoryFieldColumn. In New and Edit mode it is built from the inputs; in Display
        /// mode it is the stored value.
        /// </summary>
        public override object Value
        {
            get
            {
                this.EnsureChildControls();

                if (this.ControlMode == SPControlMode.Display || this.valueControls == null)
                {
                    return ToMultiColumnValue(this.ItemFieldValue);
                }

                SPFieldMultiColumnValue stored = this.GetStoredValue();
                SPFieldMultiColumnValue states = InheritanceResolution.GetReadingCategoryColumnStates(stored);
                bool[] parentLocked = this.GetParentLockedColumns();
                SPFieldMultiColumnValue result = new SPFieldMultiColumnValue(columnCount);

                for (int column = 1; column < columnCount; column++)
                {
                    switch (GetColumnKind(column))
                    {
                        case ColumnKind.Text:
                            result[column] = this.GetText(column);
                            break;
                        case ColumnKind.Number:
                            result[column] = this.GetText(column).Trim();
                            break;
                        case ColumnKind.YesNo:
                            result[column] = ((CheckBox)this.valueControls[column]).Checked.ToString();
                            break;
                        default:
                            // The placeholder part keeps its stored value and state.
                            result[column] = stored[column];
                            continue;
                    }

                    if (!HasColumnState(column))
                    {
                        // A part of this category alone: always its own data.
                        states[column] = InheritanceResolution.SetColumnStates(false, false, true);
                        continue;
                    }

                    bool inherit = this.inheritControls[column].Checked;
                    bool locked = this.lockControls[column].Checked;
                    if (parentLocked[column])
                    {
                        // The parent locked this column: it is inherited, and locked again for the
                        // categories that inherit from this one.
                        inherit = true;
                        locked = true;
                    }

                    // An unchanged choice keeps the stored state, so "0" stays "0".
                    bool storedInherit;
                    bool storedLocked;
                    ReadColumnState(states[column], out storedInherit, out storedLocked);
                    if (inherit != storedInherit || locked != storedLocked || string.IsNullOrEmpty(states[column]))
                    {
                        states[column] = InheritanceResolution.SetColumnStates(inherit, locked, !inherit);
                    }
                }

                // An empty business description takes the label of the parent category.
                if (string.IsNullOrEmpty(result[(int)serviceConsts.ReadingCategoryFieldColumn.BusinessDescription].Trim()) &&
                    !string.IsNullOrEmpty(this.Description))
                {
                    result[(int)serviceConsts.ReadingCategoryFieldColumn.BusinessDescription] = this.Description.Trim();
                }

                result[(int)serviceConsts.ReadingCategoryFieldColumn.ColumnInheritanceStates] =
                    InheritanceResolution.SetReadingCategoryColumnStates(states);

                Diagnostics.TraceToDeveloper(string.Format(" rauReadingCategoryFieldControl.Value: {0}", result[0]), 0, TraceSeverity.Verbose, ref this.rauLogger, traceDetails);
                return result;
            }
            set
            {
                this.EnsureChildControls();

                SPFieldMultiColumnValue loValue = ToMultiColumnValue(value);
                if (this.ControlMode == SPControlMode.Display)
                {
                    if (this.displayLabels != null)
                    {
                        this.FillDisplay(loValue);
                    }
                    return;
                }

                if (this.valueControls != null)
                {
                    this.FillEdit((loValue == null || loValue.Count == 0) ? CreateDefaultValue() : PadValue(loValue));
                }
            }
        }

        /// <summary>
        /// Checks the inputs on save: numbers must be whole numbers of 0 or more, no text may hold
        /// the part separator ";#", and a required field needs a business description of its own.
        /// </summary>
        public override void Validate()
        {
            this.IsValid = true;
            this.ErrorMessage = null;

            if (this.ControlMode == SPControlMode.Display || this.Field == null)
            {
                return;
            }

            this.EnsureChildControls();
            if (this.valueControls == null)
            {
                return;
            }

            List<string> errors = new List<string>();
            for (int column = 1; column < columnCount; column++)
            {
                ColumnKind kind = GetColumnKind(column);
                if (kind != ColumnKind.Text && kind != ColumnKind.Number)
                {
                    continue;
                }

                string text = this.GetText(column);
                if (text.Contains(";#"))
                {
                    errors.Add(string.Format("{0} may not contain \";#\".", GetColumnCaption(column)));
                }
                else if (kind == ColumnKind.Number && text.Trim().Length > 0)
                {
                    int number;
                    if (!int.TryParse(text.Trim(), out number) || number < 0)
                    {
                        errors.Add(string.Format("{0} must be a whole number of 0 or more.", GetColumnCaption(column)));
                    }
                }
            }

            int description = (int)serviceConsts.ReadingCategoryFieldColumn.BusinessDescription;
            if (this.Field.Required &&
                !this.inheritControls[description].Checked &&
                this.GetText(description).Trim().Length == 0 &&
                string.IsNullOrEmpty(this.Description))
            {
                errors.Add(this.Field.Title + " must have a value");
            }

            if (errors.Count > 0)
            {
                this.ErrorMessage = string.Join(" ", errors.ToArray());
                this.IsValid = false;
                Diagnostics.TraceToDeveloper(string.Format(" rauReadingCategoryFieldControl.Validate() invalid: {0}", this.ErrorMessage), 0, TraceSeverity.Medium, ref this.rauLogger, traceDetails);
            }
        }

        /// <summary>
        /// Returns the Inherits field control of the current form, the one whose field type goes
        /// with the given shadow item select field (for example lfsReadingCategoryDocuments with
        /// lfsReadingCategoryInheritsDocument), or else the first on the form. Throws when the form
        /// has no Inherits field control.
        /// </summary>
        public static rauReadingCategoryInheritsFieldControl GetInheritsItemControl(rauReadingCategoryShadowItemSelectField field)
        {
            rauReadingCategoryInheritsFieldControl loControl = FindInheritsItemControl(field);
            if (loControl == null)
            {
                throw new InvalidOperationException("FATAL ERROR GetInheritsItemControl() unable to locate rauReadingCategoryInheritsFieldControl");
            }

            return loControl;
        }

        protected override void CreateChildControls()
        {
            if (this.Field == null) return; // No field object, no child controls.

            // The base builds the template, so FindControl below can locate the ascx controls.
            base.CreateChildControls();

            Diagnostics.TraceToDeveloper(string.Format(" rauReadingCategoryFieldControl.CreateChildControls() {0}", this.ControlMode), 0, TraceSeverity.Verbose, ref this.rauLogger, traceDetails);

            switch (this.ControlMode)
            {
                case SPControlMode.Edit:
                    this.CreateChildControlsEdit();
                    break;
                case SPControlMode.New:
                    this.CreateChildControlsEdit();
                    break;
                case SPControlMode.Display:
                    this.CreateChildControlsDisplay();
                    break;
            }
        }

        /// <summary>
        /// Shows the columns the parent category locked as inherited and locked, and keeps them
        /// from being changed; the others can be edited.
        /// </summary>
        protected override void OnPreRender(EventArgs e)
        {
            base.OnPreRender(e);

            if (this.ControlMode == SPControlMode.Display || this.valueControls == null)
            {
                return;
            }

            bool[] parentLocked = this.GetParentLockedColumns();
            for (int column = 1; column < columnCount; column++)
            {
                if (!HasColumnState(column))
                {
                    continue;
                }

                if (parentLocked[column])
                {
                    this.inheritControls[column].Checked = true;
                    this.lockControls[column].Checked = true;
                }

                ((WebControl)this.valueControls[column]).Enabled = !parentLocked[column];
                this.inheritControls[column].Enabled = !parentLocked[column];
                this.lockControls[column].Enabled = !parentLocked[column];
            }
        }

        /// <summary>
        /// Locate controls to display only
        /// </summary>
        private void CreateChildControlsDisplay()
        {
            this.displayLabels = new Label[columnCount];
            for (int column = 1; column < columnCount; column++)
            {
                if (GetColumnKind(column) == ColumnKind.Placeholder)
                {
                    continue;
                }

                this.displayLabels[column] = (Label)this.FindTemplateControl("lbl" + GetColumnName(column), "rauReadingCategoryDisplayFieldControl");
            }

            // On postback, view state restores the labels, so they are filled only once.
            if (!this.Page.IsPostBack)
            {
                this.FillDisplay(ToMultiColumnValue(this.ItemFieldValue));
            }
        }

        /// <summary>
        /// Locate controls to editing
        /// </summary>
        private void CreateChildControlsEdit()
        {
            this.valueControls = new Control[columnCount];
            this.inheritControls = new CheckBox[columnCount];
            this.lockControls = new CheckBox[columnCount];

            for (int column = 1; column < columnCount; column++)
            {
                string name = GetColumnName(column);
                switch (GetColumnKind(column))
                {
                    case ColumnKind.Text:
                    case ColumnKind.Number:
                        this.valueControls[column] = (TextBox)this.FindTemplateControl("txt" + name, "rauReadingCategoryFieldControl");
                        break;
                    case ColumnKind.YesNo:
                        this.valueControls[column] = (CheckBox)this.FindTemplateControl("cb" + name, "rauReadingCategoryFieldControl");
                        break;
                    default:
                        continue;
                }

                if (HasColumnState(column))
                {
                    this.inheritControls[column] = (CheckBox)this.FindTemplateControl("cbInherit" + name, "rauReadingCategoryFieldControl");
                    this.lockControls[column] = (CheckBox)this.FindTemplateControl("cbLock" + name, "rauReadingCategoryFieldControl");
                }
            }

            // Inputs are filled only on the first request; on postback they keep what was posted.
            if (!this.Page.IsPostBack)
            {
                this.FillEdit(this.GetStoredValue());
            }
        }

        /// <summary>
        /// Finds a control of the rendering template, and throws when the template lacks it.
        /// </summary>
        private Control FindTemplateControl(string id, string templateName)
        {
            Control loControl = this.TemplateContainer.FindControl(id);
            if (loControl == null)
            {
                throw new ConfigurationErrorsException(string.Format("Corrupted {0}.ascx file. Control {1} is missing.", templateName, id));
            }

            return loControl;
        }

        /// <summary>
        /// Puts a value into the edit inputs: texts, check boxes, and for each column its inherit
        /// check box (checked unless the column holds its own data) and lock check box.
        /// </summary>
        private void FillEdit(SPFieldMultiColumnValue value)
        {
            SPFieldMultiColumnValue states = InheritanceResolution.GetReadingCategoryColumnStates(value);
            for (int column = 1; column < columnCount; column++)
            {
                switch (GetColumnKind(column))
                {
                    case ColumnKind.Text:
                    case ColumnKind.Number:
                        ((TextBox)this.valueControls[column]).Text = value[column];
                        break;
                    case ColumnKind.YesNo:
                        ((CheckBox)this.valueControls[column]).Checked = IsTrue(value[column]);
                        break;
                    default:
                        continue;
                }

                if (HasColumnState(column))
                {
                    bool inherit;
                    bool locked;
                    ReadColumnState(states[column], out inherit, out locked);
                    this.inheritControls[column].Checked = inherit;
                    this.lockControls[column].Checked = locked;
                }
            }
        }

        /// <summary>
        /// Puts a value into the display labels. Texts are HTML-encoded, bodies marked as rich text
        /// are shown as HTML, yes/no parts as "Yes" or "No", and inherited parts get the inherited
        /// mark. With no value the labels stay empty.
        /// </summary>
        private void FillDisplay(SPFieldMultiColumnValue value)
        {
            if (value == null || value.Count == 0)
            {
                return;
            }

            value = PadValue(value);
            SPFieldMultiColumnValue states = InheritanceResolution.GetReadingCategoryColumnStates(value);
            for (int column = 1; column < columnCount; column++)
            {
                if (this.displayLabels[column] == null)
                {
                    continue;
                }

                string text;
                if (GetColumnKind(column) == ColumnKind.YesNo)
                {
                    text = IsTrue(value[column]) ? "Yes" : "No";
                }
                else if (IsBodyColumn(column) && IsTrue(value[column + 1]))
                {
                    text = value[column];
                }
                else
                {
                    text = HttpUtility.HtmlEncode(value[column]).Replace("\r\n", "<br/>").Replace("\n", "<br/>");
                }

                bool inherit;
                bool locked;
                ReadColumnState(states[column], out inherit, out locked);
                if (HasColumnState(column) && inherit)
                {
                    text += serviceConsts.strInheritedMessage;
                }

                this.displayLabels[column].Text = text;
            }
        }

        /// <summary>
        /// The text of a column's TextBox. Addressee, owner and CC lists are tidied to
        /// comma-separated entries without spaces ("a; b ,c" gives "a,b,c").
        /// </summary>
        private string GetText(int column)
        {
            string text = ((TextBox)this.valueControls[column]).Text ?? string.Empty;
            if (IsAccountListColumn(column))
            {
                List<string> entries = new List<string>();
                foreach (string entry in text.Split(new char[] { ',', ';', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    if (entry.Trim().Length > 0)
                    {
                        entries.Add(entry.Trim());
                    }
                }
                text = string.Join(",", entries.ToArray());
            }

            return text;
        }

        /// <summary>
        /// The stored value of the form's item, padded to the full column count, or the defaults
        /// for a new category.
        /// </summary>
        private SPFieldMultiColumnValue GetStoredValue()
        {
            SPFieldMultiColumnValue loValue = ToMultiColumnValue(this.ItemFieldValue);
            if (loValue == null || loValue.Count == 0)
            {
                return CreateDefaultValue();
            }

            return PadValue(loValue);
        }

        /// <summary>
        /// For each column, whether the parent category chosen in the form's Inherits field locked
        /// it. All false when there is no parent (no Inherits field, no choice, or the application
        /// service).
        /// </summary>
        private bool[] GetParentLockedColumns()
        {
            bool[] locked = new bool[columnCount];

            rauReadingCategoryInheritsFieldControl loInherits = FindInheritsItemControl(null);
            if (loInherits == null || SPContext.Current == null || SPContext.Current.List == null)
            {
                return locked;
            }

            // The dropdown holds the current choice; before it is built, the stored Inherits value.
            string parentId = null;
            if (loInherits.ddlInheritsFrom != null)
            {
                parentId = loInherits.ddlInheritsFrom.SelectedValue;
            }
            else if (loInherits.ItemFieldValue != null)
            {
                SPFieldMultiColumnValue loInheritsValue = new SPFieldMultiColumnValue(loInherits.ItemFieldValue.ToString());
                parentId = loInheritsValue.Count > 0 ? loInheritsValue[0] : null;
            }

            int id;
            if (!int.TryParse(parentId, out id) || id <= 0)
            {
                return locked;
            }

            SPListItem loParent;
            try
            {
                loParent = SPContext.Current.List.GetItemById(id);
            }
            catch (ArgumentException)
            {
                // The parent is no longer in the list; the Inherits field reports that.
                return locked;
            }

            SPFieldMultiColumnValue loParentValue = ToMultiColumnValue(loParent[this.FieldName]);
            if (loParentValue == null || loParentValue.Count == 0)
            {
                return locked;
            }

            SPFieldMultiColumnValue loParentStates = InheritanceResolution.GetReadingCategoryColumnStates(loParentValue);
            for (int column = 1; column < columnCount; column++)
            {
                bool inherit;
                bool isLocked;
                ReadColumnState(loParentStates[column], out inherit, out isLocked);
                locked[column] = isLocked && HasColumnState(column);
            }

            return locked;
        }

        /// <summary>
        /// The Inherits field control on the current form that goes with the given field, else the
        /// first one, else null.
        /// </summary>
        private static rauReadingCategoryInheritsFieldControl FindInheritsItemControl(rauReadingCategoryShadowItemSelectField field)
        {
            if (SPContext.Current == null || SPContext.Current.FormContext == null)
            {
                return null;
            }

            string inheritsTypeName = null;
            if (field != null)
            {
                // lfsReadingCategoryDocuments goes with lfsReadingCategoryInheritsDocument, and so on.
                switch (field.TypeAsString)
                {
                    case "lfsReadingCategoryContentTypes":
                        inheritsTypeName = Consts.rauInheritsFieldTypeName.lfsReadingCategoryInheritsContentType.ToString();
                        break;
                    case "lfsReadingCategoryDocuments":
                        inheritsTypeName = Consts.rauInheritsFieldTypeName.lfsReadingCategoryInheritsDocument.ToString();
                        break;
                    case "lfsReadingCategoryLibraries":
                        inheritsTypeName = Consts.rauInheritsFieldTypeName.lfsReadingCategoryInheritsLibrary.ToString();
                        break;
                    case "lfsReadingCategorySites":
                        inheritsTypeName = Consts.rauInheritsFieldTypeName.lfsReadingCategoryInheritsSite.ToString();
                        break;
                    case "lfsReadingCategoryDatabase":
                        inheritsTypeName = Consts.rauInheritsFieldTypeName.lfsReadingCategoryInheritsDatabase.ToString();
                        break;
                }
            }

            rauReadingCategoryInheritsFieldControl loFirst = null;
            ArrayList ctrls = SPContext.Current.FormContext.FieldControlCollection;
            foreach (object ctrl in ctrls)
            {
                rauReadingCategoryInheritsFieldControl loControl = ctrl as rauReadingCategoryInheritsFieldControl;
                if (loControl == null)
                {
                    continue;
                }

                if (inheritsTypeName != null && loControl._ParentField != null && loControl._ParentField.TypeAsString == inheritsTypeName)
                {
                    return loControl;
                }

                if (loFirst == null)
                {
                    loFirst = loControl;
                }
            }

            return loFirst;
        }

        /// <summary>
        /// A new category's value: InheritanceResolution's defaults, the business description and
        /// "is just a template" as its own data, every other column inherited.
        /// </summary>
        private static SPFieldMultiColumnValue CreateDefaultValue()
        {
            SPFieldMultiColumnValue loValue = new SPFieldMultiColumnValue(columnCount);
            InheritanceResolution.InitialiseDefaultValues(loValue);

            SPFieldMultiColumnValue states = new SPFieldMultiColumnValue(columnCount);
            for (int column = 0; column < columnCount; column++)
            {
                if (column == (int)serviceConsts.ReadingCategoryFieldColumn.BusinessDescription || !HasColumnState(column))
                {
                    states[column] = InheritanceResolution.SetColumnStates(false, false, true);
                }
                else
                {
                    states[column] = InheritanceResolution.SetColumnStates(true, false, false);
                }
            }
            states[(int)serviceConsts.ReadingCategoryFieldColumn.ColumnInheritanceStates] = ((int)serviceConsts.ColumnState.Unlocked).ToString();
            states[(int)serviceConsts.ReadingCategoryFieldColumn.dummySendNotificationOnly] = ((int)serviceConsts.ColumnState.Unlocked).ToString();

            loValue[(int)serviceConsts.ReadingCategoryFieldColumn.ColumnInheritanceStates] = InheritanceResolution.SetReadingCategoryColumnStates(states);
            return loValue;
        }

        /// <summary>
        /// A copy of the value with empty parts added up to the full column count.
        /// </summary>
        private static SPFieldMultiColumnValue PadValue(SPFieldMultiColumnValue value)
        {
            SPFieldMultiColumnValue loValue = new SPFieldMultiColumnValue(value.ToString());
            while (loValue.Count < columnCount)
            {
                loValue.Add(string.Empty);
            }

            return loValue;
        }

        /// <summary>
        /// The value as an SPFieldMultiColumnValue: as it is, parsed from its text, or null.
        /// </summary>
        private static SPFieldMultiColumnValue ToMultiColumnValue(object value)
        {
            if (value == null)
            {
                return null;
            }

            SPFieldMultiColumnValue loValue = value as SPFieldMultiColumnValue;
            return loValue ?? new SPFieldMultiColumnValue(value.ToString());
        }

        /// <summary>
        /// Reads a column state as the edit check boxes show it: inherited unless it holds its own
        /// data, and locked. Unreadable states count as inherited and unlocked.
        /// </summary>
        private static void ReadColumnState(string state, out bool inherit, out bool locked)
        {
            bool inheritedValue;
            bool isLocked;
            bool isOwnData;
            try
            {
                InheritanceResolution.GetColumnStates(state, out inheritedValue, out isLocked, out isOwnData);
            }
            catch (FormatException)
            {
                inheritedValue = isLocked = isOwnData = false;
            }
            catch (ArgumentException)
            {
                inheritedValue = isLocked = isOwnData = false;
            }

            inherit = !isOwnData;
            locked = isLocked;
        }

        private static bool IsTrue(string value)
        {
            bool result;
            return bool.TryParse(value, out result) && result;
        }

        private static string GetColumnName(int column)
        {
            return ((serviceConsts.ReadingCategoryFieldColumn)column).ToString();
        }

        /// <summary>
        /// A readable caption from the column name, "AcknowledgementDueDays" gives
        /// "Acknowledgement due days".
        /// </summary>
        private static string GetColumnCaption(int column)
        {
            string name = GetColumnName(column);
            StringBuilder caption = new StringBuilder(name.Length + 8);
            for (int index = 0; index < name.Length; index++)
            {
                if (index > 0 && char.IsUpper(name[index]))
                {
                    caption.Append(' ').Append(char.ToLowerInvariant(name[index]));
                }
                else
                {
                    caption.Append(name[index]);
                }
            }

            return caption.ToString();
        }

        private static ColumnKind GetColumnKind(int column)
        {
            switch ((serviceConsts.ReadingCategoryFieldColumn)column)
            {
                case serviceConsts.ReadingCategoryFieldColumn.ColumnInheritanceStates:
                    return ColumnKind.States;
                case serviceConsts.ReadingCategoryFieldColumn.dummySendNotificationOnly:
                    return ColumnKind.Placeholder;
                case serviceConsts.ReadingCategoryFieldColumn.AcknowledgementDueDays:
                case serviceConsts.ReadingCategoryFieldColumn.AcknowledgementReminderDays:
                case serviceConsts.ReadingCategoryFieldColumn.AcknowledgementReminderRepeats:
                case serviceConsts.ReadingCategoryFieldColumn.SurveyDueDays:
                case serviceConsts.ReadingCategoryFieldColumn.SurveyReminderDays:
                case serviceConsts.ReadingCategoryFieldColumn.SurveyReminderRepeats:
                    return ColumnKind.Number;
                case serviceConsts.ReadingCategoryFieldColumn.AcknowledgementBodyIsRichText:
                case serviceConsts.ReadingCategoryFieldColumn.SendNotificationOnly:
                case serviceConsts.ReadingCategoryFieldColumn.AcknowledgementReminderBodyIsRichText:
                case serviceConsts.ReadingCategoryFieldColumn.AcknowledgementOverdueBodyIsRichText:
                case serviceConsts.ReadingCategoryFieldColumn.AcknowledgementSendOverDueEmail:
                case serviceConsts.ReadingCategoryFieldColumn.IsJustATemplate:
                case serviceConsts.ReadingCategoryFieldColumn.NotifyBodyIsRichText:
                case serviceConsts.ReadingCategoryFieldColumn.SurveyBodyIsRichText:
                case serviceConsts.ReadingCategoryFieldColumn.SurveyReminderBodyIsRichText:
                case serviceConsts.ReadingCategoryFieldColumn.SurveyOverdueBodyIsRichText:
                case serviceConsts.ReadingCategoryFieldColumn.SurveySendOverDueEmail:
                    return ColumnKind.YesNo;
                default:
                    return ColumnKind.Text;
            }
        }

        /// <summary>
        /// Whether a column has an inherit and a lock check box. The column states, the
        /// placeholder and "is just a template" (read straight from the item by ShadowListItem)
        /// have none.
        /// </summary>
        private static bool HasColumnState(int column)
        {
            return column != (int)serviceConsts.ReadingCategoryFieldColumn.ColumnInheritanceStates &&
                   column != (int)serviceConsts.ReadingCategoryFieldColumn.dummySendNotificationOnly &&
                   column != (int)serviceConsts.ReadingCategoryFieldColumn.IsJustATemplate;
        }

        /// <summary>
        /// E-mail body columns; the column after each tells whether it is rich text.
        /// </summary>
        private static bool IsBodyColumn(int column)
        {
            switch ((serviceConsts.ReadingCategoryFieldColumn)column)
            {
                case serviceConsts.ReadingCategoryFieldColumn.AcknowledgementBody:
                case serviceConsts.ReadingCategoryFieldColumn.AcknowledgementReminderBody:
                case serviceConsts.ReadingCategoryFieldColumn.AcknowledgementOverdueBody:
                case serviceConsts.ReadingCategoryFieldColumn.NotifyBody:
                case serviceConsts.ReadingCategoryFieldColumn.SurveyBody:
                case serviceConsts.ReadingCategoryFieldColumn.SurveyReminderBody:
                case serviceConsts.ReadingCategoryFieldColumn.SurveyOverdueBody:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Columns holding comma-separated accounts or groups.
        /// </summary>
        private static bool IsAccountListColumn(int column)
        {
            switch ((serviceConsts.ReadingCategoryFieldColumn)column)
            {
                case serviceConsts.ReadingCategoryFieldColumn.AcknowledgementAddressees:
                case serviceConsts.ReadingCategoryFieldColumn.AcknowledgementOverdueCCs:
                case serviceConsts.ReadingCategoryFieldColumn.Owner:
                case serviceConsts.ReadingCategoryFieldColumn.NotifyAddressees:
                case serviceConsts.ReadingCategoryFieldColumn.SurveyAddressees:
                case serviceConsts.ReadingCategoryFieldColumn.SurveyOverdueCCs:
                    return true;
                default:
                    return false;
            }
        }
    }
}
