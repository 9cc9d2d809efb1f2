/*
 * Shows a SharePoint field as a drop-down of choices in New and Edit mode and as a text label in
 * Display mode, storing the choice as a ";#value;#text;#" multi-column string. In edit mode it
 * reads the Inherits value held by a companion control, walks the chain of Inherits links in the
 * shadow list up to its root, and fills the drop-down with documents, libraries, content types or
 * sites allowed by that chain, depending on the field's type name. The public overloads that take
 * autoPostBackCall and newInherits rebuild the choices after the Inherits value changes; they set
 * shared fields that GetInheritsItem and the private builders read, so those fields must be set
 * first. Candidate libraries come from a back-end service client, and documents come from site
 * data queries or from walking a library's items while leaving out files that other shadow items
 * already point at.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Linq;
using System.Runtime.InteropServices;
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
    /// One control class serves all four field type names; which builder runs is decided from
    /// _ParentField.TypeAsString, both here and in GetContentTypeByInheritsFieldType.
    /// </summary>
    public class rauReadingCategoryShadowItemSelectFieldControl : BaseFieldControl
    {
        /// <summary>
        /// ASCX buildtime control
        /// </summary>
        public DropDownList ddlSelector;
        /// <summary>
        /// ASCX buildtime control
        /// </summary>
        protected DropDownList ddlInheritsFrom;
        /// <summary>
        /// ASCX buildtime control
        /// </summary>
        protected Label lblSelectedList;
        /// <summary>
        /// The field this control renders. Its TypeAsString picks the kind of choice list, and it
        /// is passed to GetInheritsItemControl to find the companion Inherits control.
        /// </summary>
        public readonly rauReadingCategoryShadowItemSelectField _ParentField;
        /// <summary>
        /// Companion control holding the Inherits value. Its ItemFieldValue is a multi-column value
        /// whose entry 0 GetInheritsItem parses as the ID of an item in the shadow list.
        /// </summary>
        private rauReadingCategoryInheritsFieldControl inheritsControl;
        /// <summary>
        /// Shadow list item named by the Inherits value, or null when none is chosen. It is the
        /// starting point that every GetAssociatedCollection overload hands to GetInheritanceTree.
        /// </summary>
        private SPListItem inheritsItem;
        /// <summary>
        /// Set only by the public rebuild overloads. When true, the builders run even on postback,
        /// and GetInheritsItem and the document builder read the Inherits value from newInherits
        /// instead of inheritsControl.
        /// </summary>
        private bool autoPostBackCall;
        /// <summary>
        /// Multi-column Inherits value passed in on a rebuild. It is read only while
        /// autoPostBackCall is true.
        /// </summary>
        private string newInherits;
        /// <summary>
        /// Static, so every instance shares it. It is handed by ref, together with _lock, to
        /// InitialiseDiagnostics and later passed to the trace call in GetRAUEnabledLibraries.
        /// </summary>
        public static TraceDetails traceDetails = null;
        /// <summary>
        /// Static object passed by ref to InitialiseDiagnostics alongside traceDetails.
        /// </summary>
        static object _lock = new object();
        /// <summary>
        /// Per-instance logger handed by ref to InitialiseDiagnostics and then to
        /// Diagnostics.TraceToDeveloper when a library entry is skipped.
        /// </summary>
        private RAULogger rauLogger;

        /// <summary>
        /// Stores the field before any child controls are built, because CreateChildControlsEdit
        /// and every builder read _ParentField.
        /// </summary>
        public rauReadingCategoryShadowItemSelectFieldControl(rauReadingCategoryShadowItemSelectField field)
        {
            this._ParentField = field;
            ServiceHelpers.InitialiseDiagnostics(this, ref _lock, ref traceDetails, ref this.rauLogger);
        }
        #region Names

        /// <summary>
        /// Display mode returns DisplayTemplateName, whose template must contain lblSelectedList.
        /// New, Edit and every other mode use the edit template, which must contain ddlSelector.
        /// </summary>
        protected override string DefaultTemplateName
        {
            get
            {
                if (this.ControlMode == SPControlMode.Display)
                {
                    return this.DisplayTemplateName;
                }
                else
                {
                    return "rauReadingCategoryShadowItemSelectFieldControl";
                }
            }
        }
        
        public override string DisplayTemplateName
        {
            get
            {
                return "rauReadingCategoryShadowItemSelectDisplayFieldControl";
            }
            set
            {
                base.DisplayTemplateName = value;
            }
        }

        #endregion

        /// <summary>
        /// Builds the stored form from the current selection. For example, selected value "12" with
        /// text "Report - Docs (Team)" gives ";#12;#Report - Docs (Team);#". With no selected item,
        /// the text part is empty.
        /// </summary>
        public override object Value
        {
            get
            {
                // Makes sure ddlSelector has been looked up from the template before its selection
                // is read.
                this.EnsureChildControls();
                return string.Format("{0}{1}{0}{2}{0}",
                    ";#",
                    ddlSelector.SelectedValue,
                    (ddlSelector.SelectedItem == null ? string.Empty : ddlSelector.SelectedItem.Text));
            }
            // The assigned object must be an SPFieldMultiColumnValue, or the cast throws. Only
            // entry 0 is used; the text in entry 1 is not, since the matching drop-down item
            // supplies its own text.
            set
            {
                this.EnsureChildControls();
                // Entry 0 of the assigned value must match the value of one of the dropdown
                // options.
                SPFieldMultiColumnValue fmc = (SPFieldMultiColumnValue)value;
                this.ddlSelector.SelectedValue = fmc[0];
            }
        }

        /// <summary>
        /// Checks only that a required field has a value. It re-parses the string built by the
        /// Value getter and fails when entry 0, the selected value, is empty.
        /// </summary>
        public override void Validate()
        {
            if (this.Field.Required)
            {
                // The empty first option that the document, library and content type builders add
                // leads here, because its value is empty and gives a string like ";#;#;#".
                if (new SPFieldMultiColumnValue(Value.ToString())[0].Length == 0)
                {
                    this.ErrorMessage = this.Field.Title + " must have a value";
                    this.IsValid = false;
                }
            }
        }

        /// <summary>
        /// Returns before any template is loaded when Field is not yet bound.
        /// base.CreateChildControls has to run before the mode builders, because they look up their
        /// controls in TemplateContainer, which the base fills from the template.
        /// </summary>
        protected override void CreateChildControls()
        {
            if (Field == null)
            {
                return;
            }
            base.CreateChildControls();

            // Modes other than Display, New and Edit build nothing beyond the base template.
            switch (ControlMode)
            {
                case SPControlMode.Display:
                    CreateChildControlsDisplay();
                    break;
                case SPControlMode.New:
                    CreateChildControlsEdit();
                    break;
                case SPControlMode.Edit:
                    CreateChildControlsEdit();
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Puts entry 1 of the stored value, the display text, into the label. This happens on the
        /// first request only; on postback the label is not reset here.
        /// </summary>
        private void CreateChildControlsDisplay()
        {
            this.lblSelectedList = (Label)this.TemplateContainer.FindControl("lblSelectedList");
            if (lblSelectedList == null)
            {
                // Fails fast when the display template lacks the label, rather than failing later
                // with a null reference.
                throw new ConfigurationErrorsException("Corrupted rauReadingCategoryShadowItemSelectedFieldControl.ascx file.");
            }
            if (!Page.IsPostBack)
            {
                // A missing or empty stored value leaves the label blank.
                SPFieldMultiColumnValue fmc = (SPFieldMultiColumnValue)this.ItemFieldValue;
                if (fmc == null || fmc.Count == 0)
                {
                    return;
                }
                // For example, ";#12;#Report;#" shows "Report".
                this.lblSelectedList.Text = fmc[1];
            }

        }

        /// <summary>
        /// Runs on every New or Edit request. It always resolves inheritsControl and inheritsItem
        /// and finds ddlSelector, but fills the list only on the first request; on postbacks the
        /// drop-down keeps the items it already has.
        /// </summary>
        private void CreateChildControlsEdit()
        {
            SPList shadowList = SPContext.Current.List;
            // inheritsControl has to be set before GetInheritsItem runs, because that method reads
            // its ItemFieldValue.
            this.inheritsControl = rauReadingCategoryFieldControl.GetInheritsItemControl(this._ParentField);
            this.inheritsItem = this.GetInheritsItem(shadowList);
            this.ddlSelector = (DropDownList)this.TemplateContainer.FindControl("ddlSelector");
            if (this.ddlSelector == null)
            {
                throw new ConfigurationErrorsException("Corrupted rauReadingCategoryShadowItemSelectedFieldControl.ascx file.");
            }
            if (!Page.IsPostBack)
            {
                SPListItem currentItem = SPContext.Current.ListItem;
                // Read before the builders run; it decides below whether the drop-down stays
                // editable.
                var currentItemInheritsValue = currentItem["Inherited By"];

                // Enum.Parse throws when the field's type name is not a name in
                // Consts.rauShadowItemSelectFieldTypeName. A name in the enum that has no case
                // here builds no choices.
                switch ((Consts.rauShadowItemSelectFieldTypeName)Enum.Parse(typeof(Consts.rauShadowItemSelectFieldTypeName), this._ParentField.TypeAsString))
                {
                    case Consts.rauShadowItemSelectFieldTypeName.lfsReadingCategoryContentTypes:
                        this.CreateChildControlsEditContentType(shadowList);
                        break;
                    case Consts.rauShadowItemSelectFieldTypeName.lfsReadingCategoryDocuments:
                        this.CreateChildControlsEditDocument(shadowList);
                        break;
                    case Consts.rauShadowItemSelectFieldTypeName.lfsReadingCategoryLibraries:
                        this.CreateChildControlsEditLibrary(shadowList);
                        break;
                    case Consts.rauShadowItemSelectFieldTypeName.lfsReadingCategorySites:
                        this.CreateChildControlsEditSite(shadowList);
                        break;
                    default:
                        break;
                }
                // A number above zero in "Inherited By" disables the drop-down so the choice
                // cannot be changed. A null value, or zero, leaves it enabled.
                if (currentItemInheritsValue != null && (double)currentItemInheritsValue > 0.0)
                {
                    this.ddlSelector.Enabled = false;
                }
            }
        }

        #region Versioning

        /// <summary>
        /// Entry point for rebuilding document choices after Inherits changes. It stores the flag
        /// and the new value, re-enables and empties the drop-down, re-resolves inheritsControl and
        /// inheritsItem, then runs the private builder. ddlSelector must already be set, as
        /// CreateChildControlsEdit does.
        /// </summary>
        public void CreateChildControlsEditDocument(SPList shadowList, bool autoPostBackCall, string newInherits)
        {
            // Both fields are set before GetInheritsItem is called, because it reads them to pick
            // the Inherits ID.
            this.autoPostBackCall = autoPostBackCall;
            this.newInherits = newInherits;
            this.ddlSelector.Enabled = true;
            // Clearing first stops choices built for the previous Inherits value from staying next
            // to the new ones.
            this.ddlSelector.Items.Clear();
            this.inheritsControl = rauReadingCategoryFieldControl.GetInheritsItemControl(this._ParentField);
            this.inheritsItem = this.GetInheritsItem(shadowList);
            this.CreateChildControlsEditDocument(shadowList);
        }

        /// <summary>
        /// Fills document choices on the first request or on a rebuild. Without a usable Inherits
        /// value the drop-down gets one disabled prompt. Otherwise it gathers documents for the
        /// inheritance chain, sorts them and lists them as "file - library (web)" after an empty
        /// first option.
        /// </summary>
        private void CreateChildControlsEditDocument(SPList shadowList)
        {
            if (!Page.IsPostBack || this.autoPostBackCall)
            {
                bool skip = false;
                SPFieldMultiColumnValue newInheritsFields;
                // The loop runs at most twice. The first pass tests the Inherits value; when a
                // rebuild brings an empty ID, skip is set and the second pass takes the prompt
                // branch.
                while (true)
                {
                    // On a first request, a null Inherits value means there is no chain. On a
                    // rebuild the null check is bypassed and the newInherits string is tested
                    // below instead.
                    if ((inheritsControl.ItemFieldValue == null && !this.autoPostBackCall) || skip)
                    {
                        this.ddlSelector.Items.Add(new ListItem("Select a value for Inherits to select a document", null));
                        this.ddlSelector.Enabled = false;
                        return;
                    }
                    // Parsed only to test entry 0. The chain itself starts from inheritsItem,
                    // which was resolved before this builder ran.
                    newInheritsFields = this.autoPostBackCall ? new SPFieldMultiColumnValue(this.newInherits) : new SPFieldMultiColumnValue(this.inheritsControl.ItemFieldValue.ToString());
                    // For example, a newInherits of ";#;#;#" has an empty entry 0, so the prompt
                    // is shown instead of documents.
                    if (this.autoPostBackCall && String.IsNullOrEmpty(newInheritsFields[0]))
                    {
                        skip = true;
                        continue;
                    }
                    break;
                }

                List<rcSelectedDocument> selectedDocuments;
                // The out parameter's type picks the document overload of GetAssociatedCollection.
                this.GetAssociatedCollection(this.inheritsItem, SPContext.Current.ListItem, out selectedDocuments);
                // The empty first option lets the user leave the field unset; Validate rejects it
                // only when the field is required.
                this.ddlSelector.Items.Add(new ListItem(string.Empty, null));
                // Sort uses rcSelectedDocument's own comparison.
                selectedDocuments.Sort();
                foreach (rcSelectedDocument document in selectedDocuments)
                {
                    // For example, file "Plan.docx" in library "Docs" on web "Team" shows as
                    // "Plan.docx - Docs (Team)" with the document's ListItemValue as its value.
                    this.ddlSelector.Items.Add(new ListItem(
                        string.Format("{0} - {1} ({2})", document.FileName, document.LibraryTitle, document.WebTitle),
                        document.ListItemValue));
                }
            }


        }

        /// <summary>
        /// Same rebuild steps as the document overload, ending in the library builder.
        /// </summary>
        public void CreateChildControlsEditLibrary(SPList shadowList, bool autoPostBackCall, string newInherits)
        {
            this.autoPostBackCall = autoPostBackCall;
            this.newInherits = newInherits;
            this.ddlSelector.Enabled = true;
            this.ddlSelector.Items.Clear();
            this.inheritsControl = rauReadingCategoryFieldControl.GetInheritsItemControl(this._ParentField);
            this.inheritsItem = this.GetInheritsItem(shadowList);
            this.CreateChildControlsEditLibrary(shadowList);
        }

        /// <summary>
        /// Unlike the document builder, this one has no Inherits check. With no inheritsItem the
        /// chain is empty, and the library overload of GetAssociatedCollection then offers every
        /// enabled library.
        /// </summary>
        private void CreateChildControlsEditLibrary(SPList shadowList)
        {
            if (!Page.IsPostBack || this.autoPostBackCall)
            {
                List<rcSelectedLibrary> selectedLibraries;
                this.GetAssociatedCollection(this.inheritsItem, SPContext.Current.ListItem, out selectedLibraries);

                this.ddlSelector.Items.Add(new ListItem(string.Empty, null));
                selectedLibraries.Sort();
                foreach (rcSelectedLibrary library in selectedLibraries)
                {
                    // For example, library "Docs" on web "Team" shows as "Docs - Team".
                    this.ddlSelector.Items.Add(new ListItem(
                        string.Format("{0} - {1}", library.LibraryTitle, library.WebTitle),
                        library.ListItemValue));
                }
            }
        }

        /// <summary>
        /// Same rebuild steps as the document overload, ending in the content type builder.
        /// </summary>
        public void CreateChildControlsEditContentType(SPList shadowList, bool autoPostBackCall, string newInherits)
        {
            this.autoPostBackCall = autoPostBackCall;
            this.newInherits = newInherits;
            this.ddlSelector.Enabled = true;
            this.ddlSelector.Items.Clear();
            this.inheritsControl = rauReadingCategoryFieldControl.GetInheritsItemControl(this._ParentField);
            this.inheritsItem = this.GetInheritsItem(shadowList);
            this.CreateChildControlsEditContentType(shadowList);
        }

        /// <summary>
        /// With no Inherits item the chain is empty, and every distinct content type found in the
        /// enabled libraries is offered, sorted by name.
        /// </summary>
        private void CreateChildControlsEditContentType(SPList shadowList)
        {
            if (!Page.IsPostBack || this.autoPostBackCall)
            {
                List<rcSelectedContentType> selectedContentTypes;
                this.GetAssociatedCollection(this.inheritsItem, SPContext.Current.ListItem, out selectedContentTypes);
                this.ddlSelector.Items.Add(new ListItem(string.Empty, null));
                selectedContentTypes.Sort();
                foreach (rcSelectedContentType ct in selectedContentTypes)
                {
                    this.ddlSelector.Items.Add(new ListItem(
                        string.Format("{0}", ct.Name),
                        ct.ListItemValue));
                }
            }
        }

        /// <summary>
        /// Same rebuild steps as the document overload, ending in the site builder.
        /// </summary>
        public void CreateChildControlsEditSite(SPList shadowList, bool autoPostBackCall, string newInherits)
        {
            this.autoPostBackCall = autoPostBackCall;
            this.newInherits = newInherits;
            this.ddlSelector.Enabled = true;
            this.ddlSelector.Items.Clear();
            this.inheritsControl = rauReadingCategoryFieldControl.GetInheritsItemControl(this._ParentField);
            this.inheritsItem = this.GetInheritsItem(shadowList);
            this.CreateChildControlsEditSite(shadowList);
        }

        /// <summary>
        /// Builds site choices from the libraries the chain allows. Each library's web is opened
        /// and its title becomes the option text, with that library's value as the option value. No
        /// empty first option is added, unlike the other builders.
        /// </summary>
        private void CreateChildControlsEditSite(SPList shadowList)
        {
            if (Page.IsPostBack && !this.autoPostBackCall)
            {
                return;
            }

            List<rcSelectedLibrary> selectedLibraries;
            this.GetAssociatedCollection(this.inheritsItem, SPContext.Current.ListItem, out selectedLibraries);

            SPSite currentSite = SPControl.GetContextSite(this.Context);
            // SortedDictionary keeps the options in title order. A title that is already present
            // keeps the first library's value; for example, two libraries on web "Team" give a
            // single "Team" option.
            SortedDictionary<string, string> titleListItemValuePairs = new SortedDictionary<string, string>();
            foreach (rcSelectedLibrary library in selectedLibraries)
            {
                // One web is opened and disposed for each library, even when several libraries
                // share a web.
                using (SPWeb web = currentSite.OpenWeb(library.WebID))
                {
                    if (titleListItemValuePairs.ContainsKey(web.Title))
                    {
                        continue;
                    }
                    titleListItemValuePairs.Add(web.Title, library.ListItemValue);
                }
            }
            foreach (KeyValuePair<string, string> kvp in titleListItemValuePairs)
            {
                this.ddlSelector.Items.Add(new ListItem(
                    kvp.Key,
                    kvp.Value.ToString()));
            }
        }
        #endregion

        /// <summary>
        /// Loads the shadow list item named by the Inherits value, or returns null when there is no
        /// value or entry 0 is empty. For example, ";#7;#Parent;#" loads item 7. A non-numeric
        /// entry 0 makes int.Parse throw.
        /// </summary>
        private SPListItem GetInheritsItem(SPList shadowList)
        {
            SPListItem inheritsItem = null;

            SPFieldMultiColumnValue inheritsFields = null;
            if (inheritsControl.ItemFieldValue != null)
            {
                inheritsFields = new SPFieldMultiColumnValue(this.inheritsControl.ItemFieldValue.ToString());
            }
            // On a rebuild, the value passed in newInherits replaces the one read from the
            // control.
            if (this.autoPostBackCall)
            {
                inheritsFields = this.autoPostBackCall ? new SPFieldMultiColumnValue(this.newInherits) : new SPFieldMultiColumnValue(this.inheritsControl.ItemFieldValue.ToString());
            }
            if (inheritsFields != null && !String.IsNullOrEmpty(inheritsFields[0]))
            {
                inheritsItem = shadowList.GetItemById(int.Parse(inheritsFields[0]));
            }
            return inheritsItem;
        }

        /// <summary>
        /// Builds the chain from inherits up to its root, then picks documents by chain length; the
        /// root is at index 0 and inherits is last. Chains of 1, 2 or 3 items combine the content
        /// type, library or site each level names. Any other length, including 0 when nothing is
        /// inherited, throws. Returns the chain length.
        /// </summary>
        private int GetAssociatedCollection(SPListItem inherits, SPListItem shadowListReadingCategoryItem, out List<rcSelectedDocument> selectedDocuments)
        {
            selectedDocuments = new List<rcSelectedDocument>(100);
            ArrayList inheritanceTree = new ArrayList();
            GetInheritanceTree(ref inheritanceTree, shadowListReadingCategoryItem.ParentList, inherits == null ? null : (object)inherits.ID);
            rcSelectedContentType ct = null;
            rcSelectedLibrary tmpLibrary = null;
            rcSelectedSite site = null;
            switch (inheritanceTree.Count)
            {
                case 1:
                    SPListItem treeLevel0Item = ((SPListItem)inheritanceTree[0]);
                    // The tree item's content type name tells which kind of reading category it
                    // is, and so which field holds its target.
                    switch (((SPListItem)inheritanceTree[0])["ContentType"].ToString())
                    {
                        case "Content Type reading category":
                            // ct is built from the root item's Content_x0020_Type field value and
                            // the current site; its Name drives both the library filter and the
                            // query.
                            ct = new rcSelectedContentType((SPFieldMultiColumnValue)treeLevel0Item[treeLevel0Item.Fields.GetFieldByInternalName("Content_x0020_Type").Id], SPContext.Current.Site);
                            List<rcSelectedLibrary> selectedLibraries = new List<rcSelectedLibrary>(50);
                            this.GetRAUEnabledLibraries(shadowListReadingCategoryItem, ref selectedLibraries);
                            SPSite site1 = SPContext.Current.Site;
                            // The loop walks backwards so that RemoveAt does not shift entries
                            // that have not been visited yet. It drops every enabled library that
                            // has no content type named ct.Name.
                            for (int i = selectedLibraries.Count - 1; i >= 0; i--)
                            {
                                rcSelectedLibrary item = selectedLibraries[i];
                                using (SPWeb web = site1.OpenWeb(item.WebID))
                                {
                                    SPList library = web.Lists[item.LibraryID];
                                    SPContentType lct = library.ContentTypes[ct.Name];
                                    if (lct == null)
                                    {
                                        selectedLibraries.RemoveAt(i);
                                    }
                                }
                            }
                            // One site data query covers all the remaining libraries. It matches
                            // items whose ContentType equals ct.Name, newest ID first, returns
                            // FileLeafRef, and reads at most 2500 rows over the site collection.
                            SPSiteDataQuery qry = new SPSiteDataQuery();
                            string collOptQry = "<Where><Eq>";
                            collOptQry += "<FieldRef ID='ContentType' />";
                            // SecurityElement.Escape keeps the CAML valid when the name has XML
                            // characters. For example, "R&D" becomes "R&amp;D".
                            collOptQry += string.Format("<Value Type='Computed'>{0}</Value>", System.Security.SecurityElement.Escape(ct.Name));
                            collOptQry += "</Eq></Where>";
                            string collOptQryOrderBy = "<OrderBy>";
                            collOptQryOrderBy += "<FieldRef Name='ID' Ascending='False'/>";
                            collOptQryOrderBy += "</OrderBy>";

                            qry.Query = collOptQry + collOptQryOrderBy;
                            // Each remaining library adds a List element, and the Lists element
                            // limits the query to those libraries. For example, two libraries give
                            // "<Lists><List ID="..." /><List ID="..." /></Lists>".
                            string collOptLists = "<Lists>";
                            foreach (rcSelectedLibrary item in selectedLibraries)
                            {
                                collOptLists += string.Format("<List ID=\"{0}\" />", item.LibraryID.ToString());
                            }
                            collOptLists += "</Lists>";
                            qry.Lists = collOptLists;

                            string collViewFlds = "<FieldRef ID='FileLeafRef' />";
                            qry.ViewFields = collViewFlds;
                            qry.RowLimit = 2500;
                            qry.Webs = "<Webs Scope='SiteCollection' />";

                            try
                            {
                                // Site data results carry WebId, ListId and ID columns next to the
                                // view fields; these are passed as strings to identify each
                                // document.
                                DataTable qryTable = site1.RootWeb.GetSiteData(qry);
                                foreach (DataRow docItem in qryTable.Rows)
                                {
                                    // Entry 1 of the parsed FileLeafRef value is taken as the file
                                    // name.
                                    SPFieldMultiColumnValue filePath = new SPFieldMultiColumnValue((string)docItem["FileLeafRef"]);
                                    selectedDocuments.Add(
                                        new rcSelectedDocument(shadowListReadingCategoryItem,
                                            site1.RootWeb,
                                            (string)docItem["WebId"],
                                            (string)docItem["ListId"],
                                            (string)docItem["ID"],
                                            filePath[1]
                                        )
                                    );
                                }
                            }
                            catch (SPQueryThrottledException ex)
                            {
                            }
                            break;
                        // A library root alone lists that library's documents that no other shadow
                        // item has claimed, without any content type filter.
                        case "Document Library reading category":
                            this.GetSelectableDocuments(((SPListItem)inheritanceTree[0]), shadowListReadingCategoryItem, ref selectedDocuments);
                            break;
                        case "Site reading category":
                            System.Diagnostics.Debugger.Break();
                            throw new Exception("Not implemented");
                        default:
                            break;
                    }
                    break;
                // With two levels, each item sets whichever of ct, tmpLibrary or site matches its
                // kind. Index 1, the nearer item, is read last, so if both items are of the same
                // kind, the nearer one wins.
                case 2:
                    SPListItem treeLevel1 = ((SPListItem)inheritanceTree[0]);
                    switch (((SPListItem)inheritanceTree[0])["ContentType"].ToString())
                    {
                        case "Content Type reading category":
                            ct = new rcSelectedContentType((SPFieldMultiColumnValue)treeLevel1[treeLevel1.Fields.GetFieldByInternalName("Content_x0020_Type").Id], SPContext.Current.Site);
                            break;
                        case "Document Library reading category":
                            tmpLibrary = new rcSelectedLibrary((SPFieldMultiColumnValue)treeLevel1["Library"]);
                            break;
                        case "Site reading category":
                            site = new rcSelectedSite((SPFieldMultiColumnValue)treeLevel1["Site"], treeLevel1.ParentList);
                            break;
                        default:
                            break;
                    }
                    SPListItem treeLevel0 = ((SPListItem)inheritanceTree[1]);
                    switch (((SPListItem)inheritanceTree[1])["ContentType"].ToString())
                    {
                        case "Content Type reading category":
                            ct = new rcSelectedContentType((SPFieldMultiColumnValue)treeLevel0[treeLevel0.Fields.GetFieldByInternalName("Content_x0020_Type").Id], SPContext.Current.Site);
                            break;
                        case "Document Library reading category":
                            tmpLibrary = new rcSelectedLibrary((SPFieldMultiColumnValue)treeLevel0["Library"]);
                            break;
                        case "Site reading category":
                            site = new rcSelectedSite((SPFieldMultiColumnValue)treeLevel0["Site"], treeLevel0.ParentList);
                            break;
                        default:
                            break;
                    }
                    // When a library was found, documents are filtered by content type if one is
                    // present too. Otherwise the unclaimed documents of the library named by the
                    // item at index 1 are listed.
                    if (tmpLibrary != null)
                    {
                        if (ct != null)
                        {
                            this.GetSelectableDocuments(shadowListReadingCategoryItem, tmpLibrary, ct, ref selectedDocuments);
                        }
                        else
                        {
                            this.GetSelectableDocuments(((SPListItem)inheritanceTree[1]), shadowListReadingCategoryItem, ref selectedDocuments);
                        }
                    }
                    // Without a library, documents need both a site and a content type; a chain that
                    // lacks either offers none.
                    else if (site != null && ct != null)
                    {
                        // The enabled libraries are narrowed to those on the chosen site's web
                        // before they go into the query's Lists element.
                        List<rcSelectedLibrary> selectedLibraries = new List<rcSelectedLibrary>(50);
                        this.GetRAUEnabledLibraries(shadowListReadingCategoryItem, ref selectedLibraries);
                        for (int i = selectedLibraries.Count - 1; i >= 0; i--)
                        {
                            rcSelectedLibrary item = selectedLibraries[i];
                            if (item.WebID != site.WebID)
                            {
                                selectedLibraries.RemoveAt(i);
                            }
                        }
                        SPSite site1 = SPContext.Current.Site;
                        // This query sets no Webs scope and is run from the chosen site's web; an
                        // SPSiteDataQuery without Webs searches only the web it is run on.
                        using (SPWeb web = site1.OpenWeb(site.WebID))
                        {
                            SPSiteDataQuery qry = new SPSiteDataQuery();
                            string collOptQry = "<Where><Eq>";
                            collOptQry += "<FieldRef ID='ContentType' />";
                            collOptQry += string.Format("<Value Type='Computed'>{0}</Value>", System.Security.SecurityElement.Escape(ct.Name));
                            collOptQry += "</Eq></Where>";
                            string collOptQryOrderBy = "<OrderBy>";
                            collOptQryOrderBy += "<FieldRef Name='ID' Ascending='False'/>";
                            collOptQryOrderBy += "</OrderBy>";

                            qry.Query = collOptQry + collOptQryOrderBy;

                            string collOptLists = "<Lists>";
                            foreach (rcSelectedLibrary item in selectedLibraries)
                            {
                                collOptLists += string.Format("<List ID=\"{0}\" />", item.LibraryID.ToString());
                            }
                            collOptLists += "</Lists>";
                            qry.Lists = collOptLists;

                            string collViewFlds = "<FieldRef ID='FileLeafRef' />";
                            qry.ViewFields = collViewFlds;
                            qry.RowLimit = 2500;
                            try
                            {
                                DataTable qryTable = web.GetSiteData(qry);
                                foreach (DataRow docItem in qryTable.Rows)
                                {
                                    SPFieldMultiColumnValue filePath = new SPFieldMultiColumnValue((string)docItem["FileLeafRef"]);
                                    selectedDocuments.Add(
                                        new rcSelectedDocument(shadowListReadingCategoryItem,
                                            web,
                                            (string)docItem["WebId"],
                                            (string)docItem["ListId"],
                                            (string)docItem["ID"],
                                            filePath[1]
                                        )
                                    );
                                }
                            }
                            catch (SPQueryThrottledException ex)
                            {
                            }
                        }
                    }
                    break;
                // With three levels, the root can set ct, and the middle and nearest items can set
                // ct or tmpLibrary. They are read in order from root to nearest, so later items
                // override earlier ones.
                case 3:
                    switch (((SPListItem)inheritanceTree[0])["ContentType"].ToString())
                    {
                        case "Content Type reading category":
                            SPListItem rootItem = (SPListItem)inheritanceTree[0];
                            ct = new rcSelectedContentType((SPFieldMultiColumnValue)rootItem[rootItem.Fields.GetFieldByInternalName("Content_x0020_Type").Id], SPContext.Current.Site);
                            break;
                        default:
                            break;
                    }
                    switch (((SPListItem)inheritanceTree[1])["ContentType"].ToString())
                    {
                        case "Content Type reading category":
                            SPListItem middleItem = (SPListItem)inheritanceTree[1];
                            ct = new rcSelectedContentType((SPFieldMultiColumnValue)middleItem[middleItem.Fields.GetFieldByInternalName("Content_x0020_Type").Id], SPContext.Current.Site);
                            break;
                        case "Document Library reading category":
                            tmpLibrary = new rcSelectedLibrary((SPFieldMultiColumnValue)((SPListItem)inheritanceTree[1])["Library"]);
                            break;
                        default:
                            break;
                    }
                    switch (((SPListItem)inheritanceTree[2])["ContentType"].ToString())
                    {
                        case "Content Type reading category":
                            SPListItem parentItem = (SPListItem)inheritanceTree[2];
                            ct = new rcSelectedContentType((SPFieldMultiColumnValue)parentItem[parentItem.Fields.GetFieldByInternalName("Content_x0020_Type").Id], SPContext.Current.Site);
                            break;
                        case "Document Library reading category":
                            tmpLibrary = new rcSelectedLibrary((SPFieldMultiColumnValue)((SPListItem)inheritanceTree[2])["Library"]);
                            break;
                        default:
                            break;
                    }
                    // A chain with no library level offers no documents.
                    if (tmpLibrary != null)
                    {
                        this.GetSelectableDocuments(shadowListReadingCategoryItem, tmpLibrary, ct, ref selectedDocuments);
                    }
                    break;
                // Chain lengths of 0 and of more than 3 end here.
                default:
                    throw new Exception("FATAL ERROR GetAssociatedCollection(SPListItem rauInherits, rcSelectedDocument rcDocument) inherited by chain is too long and unsupported");
            }

            return inheritanceTree.Count;
        }

        /// <summary>
        /// Lists documents from the library named in parentItem's Library field that no Document
        /// reading category item in the shadow list points at yet. The edited item's own document
        /// is still offered. The Library value has the form ";#webGuid::listGuid;#text;#", so entry
        /// 0 is split on "::" into the web and list GUIDs.
        /// </summary>
        private void GetSelectableDocuments(SPListItem parentItem, SPListItem shadowListReadingCategoryItem, ref List<rcSelectedDocument> selectedDocuments)
        {
            SPField field = parentItem.Fields.GetFieldByInternalName(Consts.rauShadowItemSelectFieldInternalName.Library.ToString());
            SPFieldMultiColumnValue fmc = new SPFieldMultiColumnValue(parentItem[field.Id].ToString());
            string[] webListIDs = fmc[0].Split(new string[] { "::" }, StringSplitOptions.None);
            // The document the current item already points at; it stays selectable even though it
            // is in the claimed set.
            rcSelectedDocument editedDocument = new rcSelectedDocument((SPFieldMultiColumnValue)shadowListReadingCategoryItem[Consts.rauShadowItemSelectFieldInternalName.Document.ToString()]);
            using (SPWeb web = SPContext.Current.Site.OpenWeb(new Guid(webListIDs[0])))
            {
                SPList library = web.Lists[new Guid(webListIDs[1])];
                SPQuery query = new SPQuery();
                // Finds shadow items of the Document reading category content type whose Document
                // field contains "::" plus this library's ID, so only claims on this library are
                // collected, up to 2000 rows.
                query.Query = string.Format("<Where><And><Eq><FieldRef Name='ContentType' /><Value Type='Computed'>{0}</Value></Eq><Contains><FieldRef Name='Document' /><Value Type='Text'>::{1}</Value></Contains></And></Where><OrderBy><FieldRef Name='ID' Ascending='False' /></OrderBy>",
                    Consts.rauRACTNames.Document.ToString(), library.ID.ToString());
                query.RowLimit = 2000;
                SPListItemCollection selectedItems = shadowListReadingCategoryItem.ParentList.GetItems(query);
                // Add throws if two returned items carry the same FileItemID.
                Dictionary<int, rcSelectedDocument> documentItems = new Dictionary<int, rcSelectedDocument>(selectedItems.Count);
                foreach (SPListItem item in selectedItems)
                {
                    rcSelectedDocument selectedItem = new rcSelectedDocument((SPFieldMultiColumnValue)item[Consts.rauShadowItemSelectFieldInternalName.Document.ToString()]);
                    documentItems.Add(selectedItem.FileItemID, selectedItem);
                }
                foreach (SPListItem documentItem in library.Items)
                {
                    // An item is offered when no one has claimed it or when it is the edited
                    // item's own document. For example, claimed IDs {3, 5} with edited document 5
                    // offer every item except 3.
                    if (!documentItems.ContainsKey(documentItem.ID) || documentItem.ID == editedDocument.FileItemID)
                    {
                        selectedDocuments.Add(new rcSelectedDocument(documentItem));
                    }
                }
            }
        }

        /// <summary>
        /// Uses the same claimed-set filtering as the other overload, but the library is given
        /// directly and a content type filter is added. It returns nothing when the library has no
        /// content type named contentType.Name.
        /// </summary>
        private void GetSelectableDocuments(SPListItem shadowListReadingCategoryItem, rcSelectedLibrary library, rcSelectedContentType contentType, ref List<rcSelectedDocument> selectedDocuments)
        {
            rcSelectedDocument editedDocument = new rcSelectedDocument((SPFieldMultiColumnValue)shadowListReadingCategoryItem[Consts.rauShadowItemSelectFieldInternalName.Document.ToString()]);
            SPSite site = SPContext.Current.Site;
            using (SPWeb web = site.OpenWeb(library.WebID))
            {
                SPList l = web.Lists[library.LibraryID];
                SPQuery query = new SPQuery();
                query.Query = string.Format("<Where><And><Eq><FieldRef Name='ContentType' /><Value Type='Computed'>{0}</Value></Eq><Contains><FieldRef Name='Document' /><Value Type='Text'>::{1}</Value></Contains></And></Where><OrderBy><FieldRef Name='ID' Ascending='False' /></OrderBy>",
                    Consts.rauRACTNames.Document.ToString(), l.ID.ToString());
                query.RowLimit = 2000;
                SPListItemCollection selectedItems = shadowListReadingCategoryItem.ParentList.GetItems(query);
                Dictionary<int, rcSelectedDocument> documentItems = new Dictionary<int, rcSelectedDocument>(selectedItems.Count);
                foreach (SPListItem item in selectedItems)
                {
                    rcSelectedDocument selectedItem = new rcSelectedDocument((SPFieldMultiColumnValue)item[Consts.rauShadowItemSelectFieldInternalName.Document.ToString()]);
                    documentItems.Add(selectedItem.FileItemID, selectedItem);
                }
                // The library's content type is found by name. Its parent ID is used below to
                // match items.
                SPContentType ct = l.ContentTypes[contentType.Name];
                if (ct == null)
                {
                    return;
                }
                foreach (SPListItem item in l.Items)
                {
                    if (!documentItems.ContainsKey(item.ID) || item.ID == editedDocument.FileItemID)
                    {
                        // Both content types belong to the same library, so comparing their parent
                        // IDs compares the site content types they were added from.
                        SPContentTypeId itemsParentCTId = item.ContentType.Parent.Id;
                        if (itemsParentCTId.ToString() == ct.Parent.Id.ToString())
                        {
                            selectedDocuments.Add(new rcSelectedDocument(item));
                        }
                    }
                }
            }
        }
        /// <summary>
        /// No chain offers every enabled library. One level keeps the enabled libraries that have a
        /// content type named after the root's, or those on the root's site web. Two levels apply
        /// the root's filter and then the nearer item's filter to what is left, so a library has to
        /// pass both. Other item kinds, or three or more levels, throw.
        /// </summary>
        private int GetAssociatedCollection(SPListItem inherits, SPListItem shadowListReadingCategoryItem, out List<rcSelectedLibrary> selectedLibraries)
        {
            selectedLibraries = new List<rcSelectedLibrary>(100);
            SPList shadowList = shadowListReadingCategoryItem.ParentList;
            // The site of the shadow list's web; the filters below open each library's web from
            // it.
            SPSite site = shadowList.ParentWeb.Site;
            ArrayList inheritanceTree = new ArrayList();
            GetInheritanceTree(ref inheritanceTree, shadowListReadingCategoryItem.ParentList, inherits == null ? null : (object)inherits.ID);
            switch (inheritanceTree.Count)
            {
                case 0:
                    this.GetRAUEnabledLibraries(shadowListReadingCategoryItem, ref selectedLibraries);
                    break;
                case 1:
                    SPListItem item = (SPListItem)inheritanceTree[0];
                    switch (((SPListItem)inheritanceTree[0])["ContentType"].ToString())
                    {
                        case "Content Type reading category":
                            {
                                this.GetRAUEnabledLibraries(shadowListReadingCategoryItem, ref selectedLibraries);
                                rcSelectedContentType ct = new rcSelectedContentType((SPFieldMultiColumnValue)item[item.Fields.GetFieldByInternalName("Content_x0020_Type").Id], SPContext.Current.Site);
                                for (int i = selectedLibraries.Count - 1; i >= 0; i--)
                                {
                                    rcSelectedLibrary rcLib = selectedLibraries[i];
                                    using (SPWeb web = site.OpenWeb(rcLib.WebID))
                                    {
                                        SPList library = web.Lists[rcLib.LibraryID];
                                        SPContentType contentType = library.ContentTypes[ct.Name];
                                        if (contentType == null)
                                        {
                                            selectedLibraries.RemoveAt(i);
                                        }
                                    }
                                }
                                break;
                            }
                        case "Site reading category":
                            {
                                this.GetRAUEnabledLibraries(shadowListReadingCategoryItem, ref selectedLibraries);
                                rcSelectedSite selectedSite = new rcSelectedSite((SPFieldMultiColumnValue)item["Site"], item.ParentList);
                                for (int i = selectedLibraries.Count - 1; i >= 0; i--)
                                {
                                    rcSelectedLibrary rcLib = selectedLibraries[i];
                                    if (rcLib.WebID != selectedSite.WebID)
                                    {
                                        selectedLibraries.RemoveAt(i);
                                    }
                                }
                                break;
                            }
                        default:
                            throw new Exception("SNO ERROR GetAssociatedCollection(SPListItem rauInherits, rcSelectedDocument rcDocument, out List<rcSelectedLibrary> selectedLibraries) unrecognised content type!");
                    }
                    break;
                case 2:
                    SPListItem item1 = (SPListItem)inheritanceTree[0];
                    switch (((SPListItem)inheritanceTree[0])["ContentType"].ToString())
                    {
                        case "Content Type reading category":
                            {
                                rcSelectedContentType ct = new rcSelectedContentType((SPFieldMultiColumnValue)item1[item1.Fields.GetFieldByInternalName("Content_x0020_Type").Id], SPContext.Current.Site);
                                this.GetRAUEnabledLibraries(shadowListReadingCategoryItem, ref selectedLibraries);
                                for (int i = selectedLibraries.Count - 1; i >= 0; i--)
                                {
                                    rcSelectedLibrary rcLib = selectedLibraries[i];
                                    using (SPWeb web = site.OpenWeb(rcLib.WebID))
                                    {
                                        SPList library = web.Lists[rcLib.LibraryID];
                                        SPContentType contentType = library.ContentTypes[ct.Name];
                                        if (contentType == null)
                                        {
                                            selectedLibraries.RemoveAt(i);
                                        }
                                    }
                                }
                            }
                            break;
                        case "Site reading category":
                            {
                                this.GetRAUEnabledLibraries(shadowListReadingCategoryItem, ref selectedLibraries);
                                rcSelectedSite site1 = new rcSelectedSite((SPFieldMultiColumnValue)item1["Site"], item1.ParentList);
                                for (int i = selectedLibraries.Count - 1; i >= 0; i--)
                                {
                                    rcSelectedLibrary rcLib = selectedLibraries[i];
                                    if (rcLib.WebID != site1.WebID)
                                    {
                                        selectedLibraries.RemoveAt(i);
                                    }
                                }
                                break;
                            }
                        default:
                            throw new Exception("SNO ERROR GetAssociatedCollection(SPListItem rauInherits, rcSelectedDocument rcDocument, out List<rcSelectedLibrary> selectedLibraries) unrecognised content type!");
                    }
                    // The nearer item's filter runs on the list the root's filter has already
                    // narrowed; it does not reload the enabled libraries.
                    SPListItem item0 = (SPListItem)inheritanceTree[1];
                    switch (((SPListItem)inheritanceTree[1])["ContentType"].ToString())
                    {
                        case "Content Type reading category":
                            {
                                rcSelectedContentType ct = new rcSelectedContentType((SPFieldMultiColumnValue)item0[item0.Fields.GetFieldByInternalName("Content_x0020_Type").Id], SPContext.Current.Site);
                                for (int i = selectedLibraries.Count - 1; i >= 0; i--)
                                {
                                    rcSelectedLibrary rcLib = selectedLibraries[i];
                                    using (SPWeb web = site.OpenWeb(rcLib.WebID))
                                    {
                                        SPList library = web.Lists[rcLib.LibraryID];
                                        SPContentType contentType = library.ContentTypes[ct.Name];
                                        if (contentType == null)
                                        {
                                            selectedLibraries.RemoveAt(i);
                                        }
                                    }
                                }
                                break;
                            }
                        case "Site reading category":
                            {
                                rcSelectedSite selectedSite = new rcSelectedSite((SPFieldMultiColumnValue)item0["Site"], item0.ParentList);
                                for (int i = selectedLibraries.Count - 1; i >= 0; i--)
                                {
                                    rcSelectedLibrary rcLib = selectedLibraries[i];
                                    if (rcLib.WebID != selectedSite.WebID)
                                    {
                                        selectedLibraries.RemoveAt(i);
                                    }
                                }
                                break;
                            }
                        default:
                            throw new Exception("SNO ERROR GetAssociatedCollection(SPListItem rauInherits, rcSelectedDocument rcDocument, out List<rcSelectedLibrary> selectedLibraries) unrecognised content type!");
                    }
                    break;
                case 3:
                    // A three-level chain is rejected outright for library choices.
                    throw new Exception("SNO ERROR GetAssociatedCollection(SPListItem rauInherits, rcSelectedDocument rcDocument, out List<rcSelectedLibrary> selectedLibraries> selectedContentTypes) unsupported parentege");
                default:
                    throw new Exception("FATAL ERROR GetAssociatedCollection(SPListItem rauInherits, rcSelectedDocument rcDocument, out List<rcSelectedLibrary> selectedLibraries) inherited by chain is too long and unsupported");
            }

            return inheritanceTree.Count;
        }

        /// <summary>
        /// Finds the libraries the chain allows, then lists the distinct content types in them. No
        /// chain uses every enabled library. One level uses the root's library alone, or the
        /// enabled libraries on the root's site web. Content type items, and three or more levels,
        /// throw.
        /// </summary>
        private int GetAssociatedCollection(SPListItem inherits, SPListItem shadowListReadingCategoryItem, out List<rcSelectedContentType> selectedContentTypes)
        {
            selectedContentTypes = new List<rcSelectedContentType>(100);
            SPList shadowList = shadowListReadingCategoryItem.ParentList;
            SPSite site = SPContext.Current.Site;
            ArrayList inheritanceTree = new ArrayList();
            GetInheritanceTree(ref inheritanceTree, shadowListReadingCategoryItem.ParentList, inherits == null ? null : (object)inherits.ID);
            List<rcSelectedLibrary> selectedLibraries = new List<rcSelectedLibrary>(100);
            switch (inheritanceTree.Count)
            {
                case 0:
                    {
                        this.GetRAUEnabledLibraries(shadowListReadingCategoryItem, ref selectedLibraries);
                        this.GetContentTypesInLibraries(site, selectedLibraries, ref selectedContentTypes);
                        break;
                    }
                case 1:
                    SPListItem item = (SPListItem)inheritanceTree[0];
                    switch (((SPListItem)inheritanceTree[0])["ContentType"].ToString())
                    {
                        // A library root restricts the choices to that one library, without asking
                        // the service.
                        case "Document Library reading category":
                            rcSelectedLibrary rcLib = new rcSelectedLibrary((SPFieldMultiColumnValue)item["Library"]);
                            selectedLibraries.Add(rcLib);
                            this.GetContentTypesInLibraries(site, selectedLibraries, ref selectedContentTypes);
                            break;
                        case "Site reading category":
                            {
                                rcSelectedSite selectedSite = new rcSelectedSite((SPFieldMultiColumnValue)item["Site"], item.ParentList);
                                this.GetRAUEnabledLibraries(shadowListReadingCategoryItem, ref selectedLibraries);
                                for (int i = selectedLibraries.Count - 1; i >= 0; i--)
                                {
                                    rcSelectedLibrary rcLib1 = selectedLibraries[i];
                                    if (rcLib1.WebID != selectedSite.WebID)
                                    {
                                        selectedLibraries.RemoveAt(i);
                                    }
                                }
                                this.GetContentTypesInLibraries(site, selectedLibraries, ref selectedContentTypes);
                                break;
                            }
                        default:
                            throw new Exception("SNO ERROR GetAssociatedCollection(SPListItem rauInherits, rcSelectedDocument rcDocument, out List<rcSelectedLibrary> selectedLibraries) unrecognised content type!");
                    }
                    break;
                case 2:
                    {
                        // Two levels start from every enabled library; the nearer item at index 1
                        // then decides which of them are kept.
                        this.GetRAUEnabledLibraries(shadowListReadingCategoryItem, ref selectedLibraries);
                        SPListItem item1 = (SPListItem)inheritanceTree[1];
                        switch (((SPListItem)inheritanceTree[1])["ContentType"].ToString())
                        {
                            case "Document Library reading category":
                                rcSelectedLibrary rcLib0 = new rcSelectedLibrary((SPFieldMultiColumnValue)item1["Library"]);
                                // Clear drops the enabled libraries loaded above, so only the
                                // named library remains.
                                selectedLibraries.Clear();
                                selectedLibraries.Add(rcLib0);
                                break;
                            case "Site reading category":
                                {
                                    rcSelectedSite site1 = new rcSelectedSite((SPFieldMultiColumnValue)item1["Site"], item1.ParentList);
                                    this.GetRAUEnabledLibraries(shadowListReadingCategoryItem, ref selectedLibraries);
                                    for (int i = selectedLibraries.Count - 1; i >= 0; i--)
                                    {
                                        rcSelectedLibrary rcLib1 = selectedLibraries[i];
                                        if (rcLib1.WebID != site1.WebID)
                                        {
                                            selectedLibraries.RemoveAt(i);
                                        }
                                    }
                                    break;
                                }
                            default:
                                throw new Exception("SNO ERROR GetAssociatedCollection(SPListItem rauInherits, rcSelectedDocument rcDocument, out List<rcSelectedLibrary> selectedLibraries) unrecognised content type!");
                        }
                        SPListItem item0 = (SPListItem)inheritanceTree[0];
                        // The root item only has to be a library or site item; both kinds read
                        // content types from the library set that the nearer item chose.
                        switch (((SPListItem)inheritanceTree[0])["ContentType"].ToString())
                        {
                            case "Document Library reading category":
                                {
                                    this.GetContentTypesInLibraries(site, selectedLibraries, ref selectedContentTypes);
                                    break;
                                }
                            case "Site reading category":
                                {
                                    this.GetContentTypesInLibraries(site, selectedLibraries, ref selectedContentTypes);
                                    break;
                                }
                            default:
                                throw new Exception("SNO ERROR GetAssociatedCollection(SPListItem rauInherits, rcSelectedDocument rcDocument, out List<rcSelectedLibrary> selectedLibraries) unrecognised content type!");
                        }
                    }
                    break;
                case 3:
                    throw new Exception("SNO ERROR GetAssociatedCollection(SPListItem rauInherits, rcSelectedDocument rcDocument, out List<rcSelectedContentType> selectedContentTypes) unsupported parentege");
                default:
                    throw new Exception("FATAL ERROR GetAssociatedCollection(SPListItem rauInherits, rcSelectedDocument rcDocument, List<rcSelectedContentType> selectedContentTypes) inherited by chain is too long and unsupported");
            }

            return inheritanceTree.Count;
        }

        /// <summary>
        /// Orders content types by Name using string.CompareTo, which compares by the current
        /// culture. GetContentTypesInLibraries passes it to Sort.
        /// </summary>
        private static int Compare_rcSelectedContentType(rcSelectedContentType x, rcSelectedContentType y)
        {
            return x.Name.CompareTo(y.Name);
        }

        /// <summary>
        /// Collects one content type for each parent content type ID across the given libraries,
        /// skipping those whose parent is the built-in Folder type, then appends them and sorts the
        /// whole list by name. The first library that has a given parent supplies the entry; for
        /// example, a content type used in two libraries appears once.
        /// </summary>
        private void GetContentTypesInLibraries(SPSite site, List<rcSelectedLibrary> selectedLibraries, ref List<rcSelectedContentType> selectedContentTypes)
        {
            Dictionary<SPContentTypeId, SPContentType> contentTypes = new Dictionary<SPContentTypeId, SPContentType>(100);
            foreach (rcSelectedLibrary rcLib in selectedLibraries)
            {
                using (SPWeb web = site.OpenWeb(rcLib.WebID))
                {
                    SPList library = web.Lists[rcLib.LibraryID];
                    foreach (SPContentType ct in library.ContentTypes)
                    {
                        // Keyed by parent ID, so list copies of the same site content type in
                        // different libraries count as one.
                        if (!contentTypes.ContainsKey(ct.Parent.Id))
                        {
                            if (ct.Parent.Id != SPBuiltInContentTypeId.Folder)
                            {
                                contentTypes.Add(ct.Parent.Id, ct);
                            }
                        }
                    }
                }
            }
            foreach (KeyValuePair<SPContentTypeId, SPContentType> kvp in contentTypes)
            {
                selectedContentTypes.Add(new rcSelectedContentType(kvp.Value));
            }
            selectedContentTypes.Sort(Compare_rcSelectedContentType);
        }

        /// <summary>
        /// Asks the back-end service which libraries are enabled for the shadow list's location and
        /// turns each entry into a library choice. Entries are handled one at a time inside try; an
        /// entry whose web or list cannot be opened is traced and left out.
        /// </summary>
        private void GetRAUEnabledLibraries(SPListItem shadowListReadingCategoryItem, ref List<rcSelectedLibrary> selectedLibraries)
        {
            ZenveraForSharePointServiceClient cli = new ZenveraForSharePointServiceClient();
            // The service is asked with a Location built from the shadow list. Each string it
            // returns holds a web GUID and a list GUID separated by ';'.
            string[] enabledLibraryGuids = cli.GetrauEnabledLibraries(new Helpers.Location(shadowListReadingCategoryItem.ParentList));
            SPSite site = SPControl.GetContextSite(this.Context);
            foreach (string webAndListGuids in enabledLibraryGuids)
            {
                // For example, "A;B" gives web A and list B. A string without ';' makes guids[1]
                // throw inside the try, so that entry is only traced.
                string[] guids = webAndListGuids.Split(';');
                try
                {
                    using (SPWeb web = site.OpenWeb(new Guid(guids[0])))
                    {
                        SPList list = web.Lists[new Guid(guids[1])];
                        // Rebuilds the library in the same ";#value;#text;#" form that is stored
                        // in library fields. For example, web G1, list G2 and titles "Team" and
                        // "Docs" give ";#G1::G2;#Docs - Team;#". GetSelectableDocuments later
                        // splits entry 0 on "::".
                        SPFieldMultiColumnValue newItemFieldValue = new SPFieldMultiColumnValue(String.Format("{0}{1}{0}{2}{0}",
                            ";#", String.Format("{0}::{1}", guids[0], guids[1]), String.Format("{0} - {1}", list.Title, web.Title)
                            ));
                        selectedLibraries.Add(new rcSelectedLibrary(newItemFieldValue));
                    }
                }
                catch (Exception ex)
                {
                    Diagnostics.TraceToDeveloper(string.Format(" GetRAUEnabledLibraries() skipped {0}: {1}", webAndListGuids, ex.Message), 0, TraceSeverity.Medium, ref this.rauLogger, traceDetails);
                }
            }
        }

        /// <summary>
        /// Follows each item's "Inherits" value recursively to the root, then adds items on the way
        /// back, so the root ends up at index 0 and the item for inheritsID ends up last. For
        /// example, if item 9 inherits from 4 and 4 has no Inherits, a call with 9 gives [item 4,
        /// item 9]. A null ID adds nothing.
        /// </summary>
        public static void GetInheritanceTree(ref ArrayList inheritanceTree, SPList list, object inheritsID)
        {
            if (inheritsID == null)
            {
                return;
            }
            int id = -1;
            // The ID can arrive as a double, a string or an int. Any other type leaves id at -1.
            switch (inheritsID.GetType().ToString())
            {
                case "System.Double":
                    // Convert.ToInt32 rounds a double to the nearest whole number, so 4.0 becomes
                    // 4.
                    id = Convert.ToInt32((double)inheritsID);
                    break;
                case "System.String":
                    id = int.Parse((string)inheritsID);
                    break;
                case "System.Int32":
                    id = (int)inheritsID;
                    break;
                default:
                    break;
            }
            // The item is loaded before the recursive call so that its own "Inherits" value can be
            // followed.
            SPListItem inheritsListItem = list.Items.GetItemById(id);
            GetInheritanceTree(ref inheritanceTree, list, inheritsListItem["Inherits"]);
            // Adding after the recursive call is what puts ancestors ahead of their descendants.
            inheritanceTree.Add(inheritsListItem);
        }

        /// <summary>
        /// Maps the field's type name to the matching Consts.rauRACTNames name as a string; for
        /// example, the documents type gives Document. Enum.Parse throws for a name outside the
        /// enum, and a name in the enum with no case here gives an empty string.
        /// </summary>
        public static string GetContentTypeByInheritsFieldType(SPListItem item, rauReadingCategoryShadowItemSelectField _ParentField)
        {
            string inheritsTypeAsString = "";

            switch ((Consts.rauShadowItemSelectFieldTypeName)Enum.Parse(typeof(Consts.rauShadowItemSelectFieldTypeName), _ParentField.TypeAsString))
            {
                case Consts.rauShadowItemSelectFieldTypeName.lfsReadingCategoryContentTypes:
                    inheritsTypeAsString = Consts.rauRACTNames.ContentType.ToString();
                    break;
                case Consts.rauShadowItemSelectFieldTypeName.lfsReadingCategoryDocuments:
                    inheritsTypeAsString = Consts.rauRACTNames.Document.ToString();
                    break;
                case Consts.rauShadowItemSelectFieldTypeName.lfsReadingCategoryLibraries:
                    inheritsTypeAsString = Consts.rauRACTNames.Library.ToString();
                    break;
                case Consts.rauShadowItemSelectFieldTypeName.lfsReadingCategorySites:
                    inheritsTypeAsString = Consts.rauRACTNames.Site.ToString();
                    break;
                default:
                    break;
            }
            return inheritsTypeAsString;
        }
    }
}
