/*
 * Renders and edits a multi-column value naming the parent item that a reading-category item
 * inherits from, picked from a dropdown filled from the current list. On the first New or Edit
 * load, the field's type name selects one of five fill routines; each writes a kind name into the
 * hidden Tag field, adds a blank first line and lists candidate parents by item ID. Changing the
 * selection posts back, and the handler reads Tag to rebuild the dropdown of the form's
 * rauReadingCategoryShadowItemSelectFieldControl from this control's value. On save, Validate
 * checks a required value and copies the selected text into the form's
 * rauReadingCategoryFieldControl as its Description.
 */
using System;
using System.Collections;
using System.Configuration;
using System.Web.UI.WebControls;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;

using Zenvera.Service.Helpers;

namespace Zenvera.Service.CustomFields
{
    public class rauReadingCategoryInheritsFieldControl
        : BaseFieldControl
    {
        /// <summary>
        /// Holds the name of a Consts.rauShadowItemSelectFieldTypeName member, written by the
        /// first-load fill and parsed in InheritsFrom_SelectedIndexChanged to choose which selector
        /// rebuild runs.
        /// </summary>
        public HiddenField Tag;

        /// <summary>
        /// Each item's value is a parent item ID as text and its text is the display name; every
        /// edit fill puts a blank line at index 0.
        /// </summary>
        public DropDownList ddlInheritsFrom;
        protected RequiredFieldValidator rfvInheritsFrom;

        protected Label lblInheritsFrom;

        /// <summary>
        /// Field that created this control; CreateChildControlsEdit reads its Required flag and its
        /// type name.
        /// </summary>
        public readonly rauReadingCategoryInheritsField _ParentField;

        public rauReadingCategoryInheritsFieldControl(rauReadingCategoryInheritsField parentField)
        {
            _ParentField = parentField;
        }

        protected override string DefaultTemplateName
        {
            get
            {
                // Display mode uses the display template; New, Edit and any other mode use the
                // edit template, whose controls CreateChildControlsEdit looks up.
                if (this.ControlMode == SPControlMode.Display)
                {
                    return DisplayTemplateName;
                }

                return "rauReadingCategoryInheritsFieldControl";
            }
        }

        public override string DisplayTemplateName
        {
            get
            {
                return "rauReadingCategoryInheritsDisplayFieldControl";
            }
            set { base.DisplayTemplateName = value; }
        }

        public override object Value
        {
            get
            {
                this.EnsureChildControls();

                // Serializes the selection as ";#id;#text;#": value "7" shown as "Finance (Site
                // reading category)" gives ";#7;#Finance (Site reading category);#". The blank
                // line gives ";#;#;#", whose empty first column Validate treats as no value.
                return String.Format("{0}{1}{0}{2}{0}", ";#", ddlInheritsFrom.SelectedValue, ddlInheritsFrom.SelectedItem.Text);
            }
            set
            {
                this.EnsureChildControls();

                // Column 0 of the stored value is the parent ID and column 1 its display text, the
                // same order the getter writes.
                SPFieldMultiColumnValue loValue = (SPFieldMultiColumnValue)value;

                // An assigned parent that this level's query no longer offers is put back at index
                // 1, just after the blank line, so the saved selection can still be shown.
                if (ddlInheritsFrom.Items.FindByValue(loValue[0]) == null)
                {
                    ddlInheritsFrom.Items.Insert(1, new ListItem(loValue[1], loValue[0]));
                }
                ddlInheritsFrom.SelectedValue = loValue[0];  // Setting set this value, because choise field added to dropdown without page_load reloadings
            }
        }

        /// <summary>
        /// Override for performing control validation
        /// validate during saving
        /// </summary>
        public override void Validate()
        {
            // The serialized value is parsed back; an empty first column means the blank line is
            // selected, and the early return leaves the other control's Description unchanged.
            if (this.Field.Required)
            {
                if (new SPFieldMultiColumnValue((string)this.Value)[0].Length == 0)
                {
                    this.ErrorMessage = this.Field.Title + " must have a value";
                    this.IsValid = false;
                    return;
                }
            }

            //strore display name to Description field
            ArrayList ctrls = SPContext.Current.FormContext.FieldControlCollection;
            // Linear search for the first control whose exact type is
            // rauReadingCategoryFieldControl; a subclass would not match because exact types are
            // compared.
            int loIndex = 0;

            for (; loIndex < ctrls.Count; loIndex++)
            {
                if (ctrls[loIndex].GetType() == typeof(rauReadingCategoryFieldControl))
                    break;
            }
            ((rauReadingCategoryFieldControl)(ctrls[loIndex])).Description = ddlInheritsFrom.SelectedItem.Text;
        }

        protected override void CreateChildControls()
        {
            if (this.Field == null) return; // Pointed for requared fields. If no field object, stop creating childcontrols.

            base.CreateChildControls();

            // New and Edit share the edit layout; any other mode builds only what the base class
            // creates.
            switch (this.ControlMode)
            {
                case SPControlMode.Edit:
                    CreateChildControlsEdit();
                    break;
                case SPControlMode.New:
                    CreateChildControlsEdit();
                    break;
                case SPControlMode.Display:
                    CreateChildControlsDisplay();
                    break;
            }
        }

        /// <summary>
        /// Locate controls to display only
        /// </summary>
        private void CreateChildControlsDisplay()
        {
            lblInheritsFrom = (Label)this.TemplateContainer.FindControl("lblInheritsFrom");
            ddlInheritsFrom = (DropDownList)this.TemplateContainer.FindControl("ddlInheritsFrom");

            // A display template lacking either control throws a ConfigurationErrorsException
            // naming the .ascx file.
            if ((lblInheritsFrom == null) || (ddlInheritsFrom == null))
            {
                throw (new ConfigurationErrorsException("Corrupted rauReadingCategoryInheritsDisplayFieldControl.ascx file."));
            }

            // Values are set only on the first request; a null or empty stored value leaves the
            // label blank and the dropdown empty.
            if (!this.Page.IsPostBack)
            {
                SPFieldMultiColumnValue loValue = (SPFieldMultiColumnValue)this.ItemFieldValue;

                if (loValue == null) return;

                if (loValue.Count == 0) return;

                lblInheritsFrom.Text = loValue[1];

                // The hidden dropdown gets a placeholder plus the stored item and is set to it, so
                // the Value getter rebuilds ";#id;#text;#" from the stored columns in display mode
                // too.
                ddlInheritsFrom.Items.Add(" ");
                ddlInheritsFrom.Items.Add(new ListItem(loValue[1], loValue[0]));
                ddlInheritsFrom.Visible = false;
                ddlInheritsFrom.SelectedValue = loValue[0];
            }
        }

        /// <summary>
        /// Locate controls to editing
        /// </summary>
        private void CreateChildControlsEdit()
        {
            Tag = (HiddenField)this.TemplateContainer.FindControl("Tag");
            ddlInheritsFrom = (DropDownList)this.TemplateContainer.FindControl("ddlInheritsFrom");
            rfvInheritsFrom = (RequiredFieldValidator)this.TemplateContainer.FindControl("rfv_ddlInheritsFrom");

            // All three controls must come from the edit template; if any is missing a
            // ConfigurationErrorsException is thrown.
            if ((ddlInheritsFrom == null) || (Tag == null) || (rfvInheritsFrom == null))
            {
                throw (new ConfigurationErrorsException("Corrupted rauReadingCategoryInheritsFieldControl.ascx file."));
            }

            // The validator is switched off for an optional field, so the blank line can be
            // submitted.
            if (_ParentField.Required == false)
            {
                rfvInheritsFrom.Enabled = false;
            }

            // AutoPostBack and the handler are set on every request, outside the IsPostBack check,
            // because SelectedIndexChanged is raised during the postback itself and needs the
            // handler attached then.
            ddlInheritsFrom.AutoPostBack = true;
            ddlInheritsFrom.SelectedIndexChanged += new EventHandler(InheritsFrom_SelectedIndexChanged);

            // Items and Tag are filled only on the first request; on postbacks the handler relies
            // on Tag's value as posted back.
            if (!this.Page.IsPostBack)
            {
                SPList loShadowList = SPContext.Current.List;
                SPListItem loShadowItem = SPContext.Current.ListItem;
                Double? lnInheritsBy = (Double?)loShadowItem["Inherited By"];

                // The field's type name must equal a member name of
                // Consts.rauInheritsFieldTypeName; Enum.Parse throws an ArgumentException for any
                // other name.
                Consts.rauInheritsFieldTypeName loFieldType =
                    (Consts.rauInheritsFieldTypeName)Enum.Parse(typeof (Consts.rauInheritsFieldTypeName), _ParentField.TypeAsString);
                    
                switch (loFieldType)
                {
                    case Consts.rauInheritsFieldTypeName.lfsReadingCategoryInheritsDatabase:
                        CreateChildControlsEditDatabaseTypeReadingCategory(loShadowList);
                        break;
                    case Consts.rauInheritsFieldTypeName.lfsReadingCategoryInheritsContentType:
                        CreateChildControlsEditContentTypeReadingCategory(loShadowList); 
                        break;
                    case Consts.rauInheritsFieldTypeName.lfsReadingCategoryInheritsDocument:
                        CreateChildControlsEditDocumentReadingCategory(loShadowList);
                        break;
                    case Consts.rauInheritsFieldTypeName.lfsReadingCategoryInheritsLibrary:
                        CreateChildControlsEditLibraryReadingCategory(loShadowList);
                        break;
                    case Consts.rauInheritsFieldTypeName.lfsReadingCategoryInheritsSite:
                        CreateChildControlsEditSiteReadingCategory(loShadowList);
                        break;
                }

                // A positive "Inherited By" value on the current item locks the dropdown; null or
                // zero leaves it enabled. The database fill locks it regardless.
                if (lnInheritsBy.HasValue && (lnInheritsBy.Value > 0))
                {
                    ddlInheritsFrom.Enabled = false;
                }
            }
        }

        /// <summary>
        /// Fired on Inherits DropDownList SelectedValueChanged
        /// Call ShadowItemSelectChildControls
        /// </summary>
        private void InheritsFrom_SelectedIndexChanged(object sender, EventArgs e)
        {
            ArrayList ctrls = SPContext.Current.FormContext.FieldControlCollection;
            int loIndex = 0;

            for (; loIndex < ctrls.Count; loIndex++)
            {
                if (ctrls[loIndex].GetType() == typeof(rauReadingCategoryShadowItemSelectFieldControl))
                    break;
            }

            // Reaching the end of the collection means no shadow-item selector is on the form, and
            // the handler throws.
            if (loIndex == ctrls.Count)
            {
                throw (new Exception("FATAL ERROR InheritsFrom_SelectedIndexChanged() unable to locate rauReadingCategoryInheritsField"));
            }

            rauReadingCategoryShadowItemSelectFieldControl loControl = (rauReadingCategoryShadowItemSelectFieldControl)ctrls[loIndex];

            // The old selection is cleared before the selector is refilled for the new parent.
            loControl.ddlSelector.ClearSelection();

            Consts.rauShadowItemSelectFieldTypeName loFieldType =
                (Consts.rauShadowItemSelectFieldTypeName)Enum.Parse(typeof(Consts.rauShadowItemSelectFieldTypeName), Tag.Value);
            // Each case receives this control's serialized value. A Tag of
            // lfsReadingCategoryDatabase matches no case, so nothing is rebuilt.
            switch (loFieldType)
            {
                case (Consts.rauShadowItemSelectFieldTypeName.lfsReadingCategoryContentTypes):
                    loControl.CreateChildControlsEditContentType(SPContext.Current.List, true, (string)this.Value);
                    break;
                case (Consts.rauShadowItemSelectFieldTypeName.lfsReadingCategoryDocuments):
                    loControl.CreateChildControlsEditDocument(SPContext.Current.List, true, (string)this.Value);
                    break;
                case (Consts.rauShadowItemSelectFieldTypeName.lfsReadingCategoryLibraries):
                    loControl.CreateChildControlsEditLibrary(SPContext.Current.List, true, (string)this.Value);
                    break;
                case (Consts.rauShadowItemSelectFieldTypeName.lfsReadingCategorySites):
                    loControl.CreateChildControlsEditSite(SPContext.Current.List, true, (string)this.Value);
                    break;
            }
        }

        /// <summary>
        /// Data filling for appropriate Inherit Type
        /// Edit mode
        /// </summary>
        private void CreateChildControlsEditDatabaseTypeReadingCategory(SPList shadowList)
        {
            // The database level has one fixed choice, "Application Service" with value "-2",
            // preselected at index 1 and locked; no query runs and shadowList is not used.
            Tag.Value = Consts.rauShadowItemSelectFieldTypeName.lfsReadingCategoryDatabase.ToString();
            ddlInheritsFrom.Items.Add(new ListItem(string.Empty, string.Empty)); // Blank first line
            ddlInheritsFrom.Items.Add(new ListItem("Application Service", "-2"));
            ddlInheritsFrom.Items[1].Selected = true;
            ddlInheritsFrom.Enabled = false;
        }

        private void CreateChildControlsEditLibraryReadingCategory(SPList shadowList)
        {
            Tag.Value = Consts.rauShadowItemSelectFieldTypeName.lfsReadingCategoryLibraries.ToString();

            SPQuery query = new SPQuery();
            query.Query =
                @"<Where><And><IsNull><FieldRef Name='rauLevel3' /></IsNull><Or><Eq><FieldRef Name='ContentType' /><Value Type='Computed'>" + 
                "{0}" + "</Value></Eq><Eq><FieldRef Name='ContentType' /><Value Type='Computed'>" +
                "{1}" + "</Value></Eq></Or></And></Where>";
            // Candidates are items with an empty rauLevel3 whose content type is "Content Type
            // reading category" or "Site reading category"; the two names fill {0} and {1}.
            query.Query = string.Format(query.Query, "Content Type reading category", "Site reading category");

            SPListItemCollection loItems = shadowList.GetItems(query);

            // Blank first line
            ddlInheritsFrom.Items.Add(new ListItem(string.Empty, string.Empty)); // Blank first line
            // The blank line is preselected and stays the only entry when the query returns
            // nothing.
            ddlInheritsFrom.Items[0].Selected = true;

            if (loItems.Count == 0)
            {
                return;
            }

            // Items with a "Document Library reading category" ancestor in their Inherits chain
            // are left out. Each kept item shows as "Title (content type)" with its ID as value:
            // ID 7 "Finance" of "Site reading category" gives text "Finance (Site reading
            // category)" and value "7".
            foreach (SPListItem item in loItems)
            {
                //Way to hide in childs list of queriable 
                if (InheritsFrom(item, "Document Library reading category") == false)
                {
                    ddlInheritsFrom.Items.Add(new ListItem(string.Format("{0} ({1})", item.Title, item.ContentType.Name), 
                        item.ID.ToString()));
                }
            }
        }

        private void CreateChildControlsEditDocumentReadingCategory(SPList shadowList)
        {
            Tag.Value = Consts.rauShadowItemSelectFieldTypeName.lfsReadingCategoryDocuments.ToString();

            SPQuery query = new SPQuery();
            query.Query =
                @"<Where><Or><Eq><FieldRef Name='ContentType' /><Value Type='Computed'>" + "{0}" + "</Value></Eq><Eq><FieldRef Name='ContentType' /><Value Type='Computed'>" +
                "{1}" + "</Value></Eq></Or></Where>";
            // Lists every item of content type "Content Type reading category" or "Document
            // Library reading category", with no rauLevel3 test and no ancestor filtering.
            query.Query = string.Format(query.Query, "Content Type reading category", "Document Library reading category");

            SPListItemCollection loItems = shadowList.GetItems(query);

            // Blank first line
            ddlInheritsFrom.Items.Add(new ListItem(string.Empty, string.Empty)); // Blank first line
            ddlInheritsFrom.Items[0].Selected = true;

            if (loItems.Count == 0)
            {
                return;
            }

            foreach (SPListItem item in loItems)
            {
                ddlInheritsFrom.Items.Add(new ListItem(string.Format("{0} ({1})", item.Title, item.ContentType.Name), 
                    item.ID.ToString())); 
            }
        }

        private void CreateChildControlsEditContentTypeReadingCategory(SPList shadowList)
        {
            Tag.Value = Consts.rauShadowItemSelectFieldTypeName.lfsReadingCategoryContentTypes.ToString();

            SPQuery query = new SPQuery
                         {
                             Query = @"<Where><And><IsNull><FieldRef Name='rauLevel3' /></IsNull><Or><And><Eq><FieldRef Name='ContentType' /><Value Type='Computed'>" +
                "{0}" + "</Value></Eq><IsNull><FieldRef Name='Inherits' /></IsNull></And><Eq><FieldRef Name='ContentType' /><Value Type='Computed'>" +
                "{1}" + "</Value></Eq></Or></And></Where>"
                         };
            // Matches items with an empty rauLevel3 that are either "Site reading category" items
            // with no Inherits value or "Document Library reading category" items whatever their
            // parent.
            query.Query = string.Format(query.Query, "Site reading category", "Document Library reading category");

            SPListItemCollection loItems = shadowList.GetItems(query);

            // Blank first line
            ddlInheritsFrom.Items.Add(new ListItem(string.Empty, string.Empty)); // Blank first line
            ddlInheritsFrom.Items[0].Selected = true;

            if (loItems.Count == 0)
            {
                return;
            }

            foreach (SPListItem item in loItems)
            {
                //Way to hide in childs list of queriable 
                if (InheritsFrom(item, "Content Type reading category") == false)
                {
                    ddlInheritsFrom.Items.Add(new ListItem(string.Format("{0} ({1})", item.Title, item.ContentType.Name), 
                        item.ID.ToString()));
                }
            }
        }

        private void CreateChildControlsEditSiteReadingCategory(SPList shadowList)
        {
            Tag.Value = Consts.rauShadowItemSelectFieldTypeName.lfsReadingCategorySites.ToString();

            SPQuery query = new SPQuery
            {
                Query = @"<Where><And><IsNull><FieldRef Name='rauLevel3' /></IsNull><And><Eq><FieldRef Name='ContentType' /><Value Type='Computed'>" +
                "{0}" + "</Value></Eq><IsNull><FieldRef Name='rauLevel2' /></IsNull></And></And></Where>"
            };
            // Matches only "Content Type reading category" items whose rauLevel3 and rauLevel2 are
            // both empty.
            query.Query = string.Format(query.Query, "Content Type reading category");

            SPListItemCollection loItems = shadowList.GetItems(query);

            // Blank first line
            ddlInheritsFrom.Items.Add(new ListItem(string.Empty, string.Empty));
            ddlInheritsFrom.Items[0].Selected = true;

            if (loItems.Count == 0)
            {
                return;
            }

            foreach (SPListItem item in loItems)
            {
                // Items with a "Site reading category" ancestor are dropped; the rest use the same
                // text and ID format as the other fills.
                if (InheritsFrom(item, "Site reading category") == false)
                {
                    ddlInheritsFrom.Items.Add(new ListItem(string.Format("{0} ({1})", item.Title, item.ContentType.Name), 
                        item.ID.ToString()));  // Value - id of shadowItem
                }
            }
        }

        /// <summary>
        /// Checks whether the item inherits, directly or through its ancestors, from an item of the given content type.
        /// </summary>
        /// <param name="item">List item for comparing</param>
        /// <param name="contentType">Content type name to look for among the ancestors</param>
        private static bool InheritsFrom(SPListItem item, string contentType)
        {
            // Walks up the Inherits chain one parent per pass, testing each parent's content type
            // but never the starting item's own. Example: item 9 has Inherits 4 and item 4 is a
            // "Site reading category" item, so a search for that name returns true on the first
            // pass; if item 4 were of another type and had no Inherits value, the result would be
            // false.
            while (true)
            {
                if (item["Inherits"] == null)
                {
                    return false;
                }

                // The Inherits value may arrive as Double, String or Int32 and is converted to an
                // ID; any other type leaves -1, which ends the walk with false. A non-numeric
                // string makes Int32.Parse throw.
                int ParentItemId = -1;

                // Инать в том, що чорт его знает, какого типу будет значение инхеритса а SPField мне не дас об этом знать
                if (item["Inherits"].GetType().ToString() == "System.Double")
                {
                    ParentItemId = Convert.ToInt32((Double)item["Inherits"]);
                }

                else if (item["Inherits"].GetType().ToString() == "System.String")
                {
                    ParentItemId = Int32.Parse((String)item["Inherits"]);
                }

                else if (item["Inherits"].GetType().ToString() == "System.Int32")
                {
                    ParentItemId = (Int32)item["Inherits"];
                }

                if (ParentItemId == -1)
                {
                    return false;
                }

                // The parent is loaded by ID from the same list as the item.
                SPListItem loParentItem = item.ParentList.GetItemById(ParentItemId);

                if (((string)loParentItem["ContentType"]).Equals(contentType))
                {
                    return true;
                }

                if (loParentItem["Inherits"] == null)
                {
                    return false;
                }

                // The parent becomes the next item tested, so the walk goes on until a match or an
                // item without Inherits.
                item = loParentItem;
            }
        }
    }
}
