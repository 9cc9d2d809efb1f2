/*
 * Renders a groups and membership page as a SharePoint web part by adding, during OnInit, one
 * LiteralControl that holds fixed HTML. ASP.NET's default child rendering then writes that literal
 * out. The markup defines a showDialog script, loads a stylesheet with no version query, and lays
 * out an AngularJS usersAndGroups_controller view whose group list, filters and member modal are
 * all filled in the browser. Unlike the licensing part, no server value is inserted, so the whole
 * body fits in a single literal.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.Adapters;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.ComponentModel;

using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Security;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.WebPartPages;

using Zenvera.Service.Helpers;

namespace Zenvera.Service.WebControls {
    /// <summary>
    /// ToolboxItem(false) keeps this part out of the designer toolbox.
    /// </summary>
    [ToolboxItemAttribute( false )]
    public class lfsUsersAndGroupsWebPart:WebPart {
        /// <summary>
        /// The framework uses this parameterless constructor to create the part. The child literal
        /// is added later, in OnInit.
        /// </summary>
        public lfsUsersAndGroupsWebPart() {}


        /// <summary>
        /// Adding the literal at Init places it in the Controls collection before the render phase
        /// writes children.
        /// </summary>
        protected override void OnInit( EventArgs e ) {
            // The base Init handling and the Init event run before this part adds its child and
            // Load handler.
            base.OnInit( e );
            // This is the only call site, so the literal is added exactly once per instance.
            InitializeControl();
        }

        /// <summary>
        /// This empty handler is subscribed to Load in InitializeControl. Removing it also requires
        /// removing that subscription.
        /// </summary>
        protected void Page_Load( object sender, EventArgs e ) {}

        /// <summary>
        /// Converts the part to the TemplateControl that contains it, so it can be used where a
        /// TemplateControl is expected.
        /// </summary>
        public static implicit operator System.Web.UI.TemplateControl( lfsUsersAndGroupsWebPart target ) {
            // A null part yields null rather than throwing on the member access.
            return (target == null) ? null : target.TemplateControl;
        }

        #region Web Form Designer generated code

        /// <summary>
        /// No render delegate is installed here, so default child rendering outputs the literal
        /// together with any child controls added later.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute( global::System.ComponentModel.EditorBrowsableState.Never )]
        private void __BuildControlTree( lfsUsersAndGroupsWebPart __ctrl ) {
            // The cast reaches AddParsedSubObject through the IParserAccessor interface that
            // Control implements.
            global::System.Web.UI.IParserAccessor __parser = ((global::System.Web.UI.IParserAccessor)(__ctrl));

            // The group list pipes Groups through a text filter, then the type dropdown, then
            // orderBy. Clicking a row calls getGroupMembers with $index, which counts rows of that
            // filtered and ordered list, then calls expand. The Reset link calls reset and then
            // clears the type and string models. The modal shows selectedGroup and its users, and
            // each date shows only when DateIsRecent returns true. The commented-out list markup
            // is sent to the browser but not displayed.
            __parser.AddParsedSubObject( new global::System.Web.UI.LiteralControl( @"
<!-- see AddtionalPageHeadDelegate for page injected <script> elements that are ?ver=ed -->
<script type=""text/javascript"">
function showDialog(){
    $rau(""#dialog-modal"").dialog(
    {
        width: 600,
        height: 400,
        open: function(event, ui)
        {
            var textarea = $rau('<textarea style=""height: 276px;"">');
            $rau(textarea).redactor({
                focus: true,
                maxHeight: 300,
                initCallback: function()
                {
                    this.code.set('<p>Lorem...</p>');
                }
            });
        }
     });
}
</script>

<!--<link rel=""stylesheet"" href=""/_layouts/raumvc/usersandgroups/css/styles.css"" /> -->
<link rel=""stylesheet"" href=""/_layouts/raumvc/usersandgroups/css/UsersGroupsStyles.css"" />

<h1 class=""leg-h1"">Groups and User Membership</h1> 
<div id=""uandgApp"">
    <!-- http://angular-ui.github.io/bootstrap/ -->
    <div ng-controller=""usersAndGroups_controller"" ng-cloak="""">
        <h3 class=""leg-h3 warning"" ng-show=""Groups.length == 0 && State == 'Done'"">No data returned...</h3>
        <h3 class=""leg-h3 information"" ng-show=""State == 'loading'"">Please wait while while the group and user information is collated...</h3>
        <p>
            Search for Group: <input id=""groupStringFilter"" type=""text"" ng-model=""string"">&nbsp;
            Filter by Group Type: <select id=""groupFilter"" ng-model=""type""><option id=""0"" value="""">All</option><option id=""1"" value=""SharePoint"">SharePoint</option><option id=""2"" value=""Domain"">Domain</option></select>&nbsp;
            <em ng-click=""reset($event);type = undefined;string = undefined"">Reset</em>
        </p>
        <ul>
            <li ng-repeat=""group in Groups | filter:string | filter:type  | orderBy:'type'"" ng-click=""getGroupMembers($index);expand(group, $event)"">
                <h4 class=""leg-h4 "">
                    <strong>Group: </strong>{{group.Name}} ({{group.Type}})
                </h4>
            </li>
        </ul>
        <div id=""modalApp"" class=""docLifecycleDetails"">
            <div id=""modalContainer"" ng modal=""showModal"" close=""ok()"" >
                <div class=""modal-header"">
                    <h1 class=""leg-h1"">{{selectedGroup.Name}}</h1>
                    <button class=""btn btn-success"" ng-click=""ok($event)"" >Done</button>
                </div>
                <div class=""modal-body"">
                        <div>
                            <span ng-show=""DateIsRecent(selectedGroup.LastVerified)""><strong> Last Verified :</strong> {{selectedGroup.LastVerified | date:'medium'}}</span>
                            <span ng-show=""DateIsRecent(selectedGroup.UserDeletedFromGroupOn)""><strong> Deleted From Group: </strong> {{selectedGroup.UserDeletedFromGroupOn | date:'medium'}}</span>
                        </div>
                        <div>
                            <strong>Membership Last Resolved: </strong>
                            <span ng-show=""DateIsRecent(selectedGroup.MembershipLastResolved)"" >{{selectedGroup.MembershipLastResolved | date:'medium'}}</span>
                        </div>
                        <table class=""dataTable display"">
                            <thead>
                                <tr><th><strong>User</strong></th><th><strong>Login Name</strong></th><th><strong>Email</strong></th></tr>
                            </thead>
                            <tbody>
                                <tr ng-repeat=""user in selectedGroup.users"" ng-class-odd=""'odd'"" ng-class-even=""'even'"">
                                    <td>{{user.Name}}</td><td>{{user.LoginName}}</td><td>{{user.Email }}</td>
                                </tr>
                            </tbody>
                        </table>

                    </div>
                <div class=""modal-footer"">
                    <button class=""btn btn-success"" ng-click=""ok($event)"">Done</button>
                </div>    
            </div>
        </div>
    </div>

        <!--
        <ul ng-repeat=""group in Groups | orderBy:'type'"">
            <li>
                <span ng-class=""{'lfs-aj-open': !group.showUsers, 'lfs-aj-closed': group.showUsers}"">&nbsp;&nbsp;&nbsp;</span><span class=""lfs-group""><label>Group: </label>{{group.Name}}<label>Type: </label>{{group.Type}}</span>
                <div class=""lfs-group-details"" ng-show=""group.showUsers"" >
                    <span><label>Membership Last Resolved: </label><span ng-show=""DateIsRecent(group.MembershipLastResolved)"" >{{group.MembershipLastResolved | date:'medium'}}</span></span>
                </div>
                <div ng-show=""group.showUsers && group.Users == 'undefined'"">Loading...</div> 
                <ul ng-repeat=""user in group.users"" ng-show=""group.showUsers"">
                    <li>
                        <div class=""lfs-user""><label>User:</label> {{user.Name}}
                            <div class=""lfs-user-detail""><label>Login Name:</label> {{user.LoginName}}</div>
                            <div class=""lfs-user-detail""><label>Email:</label> {{user.Email }}</div>
                            <div class=""lfs-user-detail"" ng-show=""DateIsRecent(group.LastVerifed)""><label>Last Verified:</label> {{user.LastVerifed | date:'medium'}}</div>
                            <div class=""lfs-user-detail"" ng-show=""DateIsRecent(group.UserDeletedFromGroupOn)""><label> Deleted From Group:</label> {{user.UserDeletedFromGroupOn | date:'medium'}}</div>
                        </div>
                    </li>
                </ul>
            </li>
        </ul>
        -->
</div>
" ) );
}

/// <summary>
/// Runs once from OnInit. It adds the literal child and then hooks Load.
/// </summary>
private void InitializeControl() {
// Passing this makes the literal a child of this part.
this.__BuildControlTree( this );
// Each call adds another subscription, so a second InitializeControl call would run Page_Load
// twice.
this.Load += new System.EventHandler( this.Page_Load );
}

/// <summary>
/// This helper resolves an expression path against the current data item.
/// </summary>
[global::System.ComponentModel.EditorBrowsableAttribute( global::System.ComponentModel.EditorBrowsableState.Never )]
protected virtual object Eval( string expression ) {
// Page.GetDataItem throws InvalidOperationException when no data-binding is in progress, so this
// works only during a binding call.
return System.Web.UI.DataBinder.Eval( Page.GetDataItem(), expression );
}

/// <summary>
/// This overload applies a composite format to the resolved value. For example, the format {0:d} on
/// a date gives the short-date text.
/// </summary>
[global::System.ComponentModel.EditorBrowsableAttribute( global::System.ComponentModel.EditorBrowsableState.Never )]
protected virtual string Eval( string expression, string format ) {
// Shares the same data-binding precondition as the single-argument overload.
return System.Web.UI.DataBinder.Eval( Page.GetDataItem(), expression, format );
}
#endregion
}
}
