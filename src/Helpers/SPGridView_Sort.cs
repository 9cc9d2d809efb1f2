using System;
using System.Linq;
using System.Web.UI;
using System.Web.UI.WebControls;
using Microsoft.SharePoint.WebControls;

namespace Zenvera.Service.Helpers
{
    /// <summary>
    /// A grid that keeps its sort expression and direction in ViewState, applies them again on
    /// postback, and reverses the direction when the same column is sorted again.
    /// </summary>
    public class SPGridView_Sort : SPGridView
    {
        bool _allowToggleAndPersist = true;
        string _LastSortExpression = string.Empty;


        public SPGridView_Sort()
        {
            AutoGenerateColumns = false;
            // Paging clears the selection so a selected row index does not carry over to a
            // different row on the new page.
            PageIndexChanged += new EventHandler(SPGridView_Sort_PageIndexChanged);
        }

        void SPGridView_Sort_PageIndexChanged(object sender, EventArgs e)
        {
            SelectedIndex = -1;
        }

        /// <summary>
        /// The last sortexpression value that this GridView sorted by
        /// </summary>
        public string LastSortExpression
        {
            get
            {
                // An empty field means nothing was set during this request, so the value from
                // ViewState is used. A missing entry becomes "".
                if (_LastSortExpression == string.Empty)
                {
                    return Convert.ToString(ViewState["SortExpression"]);
                }
                else
                {
                    ViewState["SortExpression"] = _LastSortExpression;
                    return _LastSortExpression;
                }
            }
            set
            {
                _LastSortExpression = value;
                ViewState["SortExpression"] = _LastSortExpression;
            }
        }


        /// <summary>
        /// The last direction that this gridview sorted by
        /// </summary>
        public SortDirection LastSortDirection
        {
            get
            {
                // Ascending is the default until a direction is stored.
                SortDirection direction = SortDirection.Ascending;
                object o = ViewState["SortDirection"];
                if (o != null)
                {
                    direction = (SortDirection)o;
                }
                return direction;
            }
            set
            {
                ViewState["SortDirection"] = value;
            }
        }
        protected override void CreateChildControls()
        {
            if (LastSortExpression.Length > 0)
            {
                // The page index is saved and restored so that re-applying the stored sort keeps
                // the user on the same page.
                int index = PageIndex;
                // Cleared so the OnSorting call raised by this re-sort neither reverses the
                // direction nor resets the page.
                _allowToggleAndPersist = false;
                Sort(LastSortExpression, LastSortDirection);
                _allowToggleAndPersist = true;//coming from the OnSorting event we don't want it to toggle the direction but surely we do, we havn't sorted yet!
                PageIndex = index;
            }
            base.CreateChildControls();
        }
        /// <summary>
        /// Hides GridView.Sort. A call made through a GridView reference goes to the base method
        /// and skips saving the sort state.
        /// </summary>
        public new void Sort(string sortExpression, SortDirection direction)
        {
            LastSortExpression = sortExpression;
            LastSortDirection = direction;
            // base.Sort raises OnSorting. With the flag cleared, the direction given here is used
            // as it is.
            _allowToggleAndPersist = false;
            base.Sort(sortExpression, direction);
            _allowToggleAndPersist = true;//coming from the OnSorting event we don't want it to toggle the direction but surely we do, we havn't sorted yet!        
        }
        protected override void OnSorting(GridViewSortEventArgs e)
        {
            if (!e.Cancel && _allowToggleAndPersist)
            {
                // Sorting the same expression again reverses the direction. A new expression keeps
                // the direction from the event arguments.
                if (e.SortExpression == LastSortExpression)
                {
                    e.SortDirection = LastSortDirection == SortDirection.Ascending ?
                        SortDirection.Descending : SortDirection.Ascending;
                }

                this.PageIndex = 0;//reset the page index as this is a new sort.
                LastSortExpression = e.SortExpression;
                LastSortDirection = e.SortDirection;

            }
            // Raises the Sorting event for the page's handlers, with the direction set above.
            base.OnSorting(e);
        }
    }
}
