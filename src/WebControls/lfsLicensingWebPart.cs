/*
 * Renders the licensing status page as a SharePoint web part. During OnInit it registers a render
 * delegate. At render time that delegate writes fixed HTML for an AngularJS licensing_controller
 * view, plus two stylesheet links, one of which carries FileVersion as its query string. The
 * server side does no licence work itself: every figure on the page is bound in the browser to
 * properties of a PID object and to page state supplied by the Angular controller. The markup
 * switches between a loading message, a details panel and an activation form, depending on State,
 * PID.LicenceIsValid and PID.LicenceErrorCode.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Web;
using System.Web.UI;
using System.Web.UI.Adapters;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;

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
    public class lfsLicensingWebPart:WebPart {
        /// <summary>
        /// The field initializer runs for each new instance before the constructor body, so
        /// lfsAssembly.Version is read once per web part. Because the field is public and not
        /// readonly, any value assigned before the render phase is the one __Render__control1
        /// writes into the stylesheet URL.
        /// </summary>
        public string FileVersion = Zenvera.Service.Helpers.lfsAssembly.Version;
        /// <summary>
        /// The public parameterless constructor lets the web part framework create the part. It
        /// does no setup, because the control tree is built later, in OnInit.
        /// </summary>
        public lfsLicensingWebPart() {}


        /// <summary>
        /// Building the control tree at Init puts the render delegate in place well before the
        /// render phase, which is the only point where it is used.
        /// </summary>
        protected override void OnInit( EventArgs e ) {
            // The base call runs first, so the framework's own Init handling and the Init event
            // complete before this part installs its delegate and Load handler.
            base.OnInit( e );
            // This is the only call site of InitializeControl, so the delegate and the Load
            // subscription are set up once per instance.
            InitializeControl();
        }

        /// <summary>
        /// This handler does nothing, but InitializeControl subscribes it to Load. Per-request
        /// server logic would go here, and removing the method also requires removing that
        /// subscription.
        /// </summary>
        protected void Page_Load( object sender, EventArgs e ) {}

        /// <summary>
        /// The operator lets an lfsLicensingWebPart be used wherever a TemplateControl is expected.
        /// The result is the TemplateControl that contains the part, not the part itself.
        /// </summary>
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute( "Microsoft.VisualStudio.SharePoint.ProjectExtensions.CodeGenerators.SharePointWebPartCodeGenerator", "12.0.0.0" )]
        public static implicit operator System.Web.UI.TemplateControl( lfsLicensingWebPart target ) {
            // A null part converts to null instead of throwing on the TemplateControl member
            // access.
            return (target == null) ? null : target.TemplateControl;
        }

        #region Web Form Designer generated code

        /// <summary>
        /// Rather than adding child controls, this method installs a render delegate, so all of the
        /// part's body output comes from __Render__control1.
        /// </summary>
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute( "Microsoft.VisualStudio.SharePoint.ProjectExtensions.CodeGenerators.SharePointWebPartCodeGenerator", "12.0.0.0" )]
        [global::System.ComponentModel.EditorBrowsableAttribute( global::System.ComponentModel.EditorBrowsableState.Never )]
        private void __BuildControlTree( lfsLicensingWebPart __ctrl ) {
            // Once a render method delegate is set, ASP.NET's child rendering calls
            // __Render__control1 with the writer and this control as container, instead of
            // rendering the Controls collection. Child controls added later would therefore not be
            // output unless the delegate wrote them.
            __ctrl.SetRenderMethodDelegate( new RenderMethod( this.__Render__control1 ) );
        }

        /// <summary>
        /// Writes the page body in five consecutive Write calls. Their order matters because the
        /// licensing stylesheet tag is split across three of them around FileVersion. The final
        /// chunk also defines a global showDialog function that opens a 600 by 400 dialog on
        /// #dialog-modal and attaches a redactor editor to a new textarea.
        /// </summary>
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute( "Microsoft.VisualStudio.SharePoint.ProjectExtensions.CodeGenerators.SharePointWebPartCodeGenerator", "12.0.0.0" )]
        [global::System.ComponentModel.EditorBrowsableAttribute( global::System.ComponentModel.EditorBrowsableState.Never )]
        private void __Render__control1( System.Web.UI.HtmlTextWriter __w, System.Web.UI.Control parameterContainer ) {
            // This first chunk emits the shared stylesheet link, with no version suffix.
            __w.Write( @"
<!-- see AddtionalPageHeadDelegate for page injected <script> elements that are ?ver=ed -->
<link rel=""stylesheet"" href=""/_layouts/raumvc/sharedCSS/styles.css"" /> 
" );
            // Opens the licensing stylesheet tag but leaves the href open right after the question
            // mark, so the next write supplies the query string. Without that write the URL would
            // end in a bare question mark.
            __w.Write( @"
<link rel=""stylesheet"" href=""/_layouts/raumvc/licensing/css/LicensingStyles.min.css?" );
            __w.Write( FileVersion );
            // Closes the href quote and the link tag. It must directly follow the FileVersion
            // write, or the tag is left unterminated.
            __w.Write( @""" />
" );
            // While State is 'loading', only the wait message shows. Once State is 'Done', an
            // invalid licence with LicenceErrorCode 900 hides the details and shows the activation
            // form, while any other invalid code shows the warning heading above the details.
            // Expiry notices bucket ExpiredByDays: 45 matches the over-30-and-up-to-60 band and
            // shows the overdue warning, while 95 shows the notifications warning. The form
            // requires an organisation ID of 32 to 36 characters and a key of 100 to 750, and
            // disables Activate Licence until both pass. Purchase and upload buttons need
            // azurewebsiteIsOK to be true.
            __w.Write( @"

<h1 class=""leg-h1"">Licensing</h1> 
<div id=""licensingApp"" ng-controller=""licensing_controller"" ng-cloak="""">
    <h3 class=""leg-h3 warning"" ng-show=""!PID.LicenceIsValid && State == 'Done' && PID.LicenceErrorCode != 900"">Your license is invalid, reason code: {{PID.LicenceErrorCode}}</h3>
    <h3 class=""leg-h4 information"" ng-show=""State == 'loading'"">Please wait while while licence information is acquired...</h3>
    <div ng-hide=""State != 'Done' || (!PID.LicenceIsValid && State == 'Done' && PID.LicenceErrorCode==900)"" 
         ng-show=""State == 'Done' && PID.LicenceIsValid || (!PID.LicenceIsValid && PID.LicenceErrorCode != 900)"">
        <div>
            <div><strong>Product annual subscription details:</strong></div>
            <div>
                <table class=""dataTable licensing"">
                    <tr>
                        <td><h4 class=""leg-h4 "">Zenvera Edition:</h4></td>
                        <td>
                            <span ng-show=""PID.isFreeForeverVersion"">Free Forever</span>
                            <span ng-hide=""PID.isFreeForeverVersion"">{{PID.OrganisationSizeName}}</span>
                        </td>
                    </tr>
                    <tr>
                        <td><h4 class=""leg-h4 "">Organisation ID:</h4></td>
                        <td>{{PID.PIDGuid}}</td>
                    </tr>
                    <tr>
                        <td><h4 class=""leg-h4 "">Licence contact email:</h4></td>
                        <td>{{PID.LicenceeEmail}}</td>
                    </tr>
                    <tr ng-show=""!PID.isFreeForeverVersion"">
                        <td><h4 class=""leg-h4 "">Subscription start date:</h4></td>
                        <td>{{PID.InitialLicenceDate | date : 'dd MMMM yyyy'}}</td>
                    </tr>
                    <tr>
                        <td >
                            <h4 class=""leg-h4 "">
                            <span ng-show=""PID.isFreeForeverVersion"">Free Forever renewal due:</span>
                            <span ng-hide=""PID.isFreeForeverVersion"">Subscription renewal due:</span>
                            </h4>
                        </td>
                        <td>
                            <div ng-if=""PID.Expired"" style=""color:red;"">{{PID.Expires | date : 'dd MMMM yyyy'}}
                                <span ng-show=""PID.Expired && PID.ExpiredByDays <= 30"" style=""font-weight:bold; color:orange"">Please upload the replacement licene file</span>
                                <span ng-show=""PID.Expired && PID.ExpiredByDays > 30 && PID.ExpiredByDays <= 60"" style=""font-weight:bold; color:orange"">WARNING a subscription renewal is overdue</span>
                                <span ng-show=""PID.Expired && PID.ExpiredByDays > 60 && PID.ExpiredByDays <= 90"" style=""font-weight:bolder; color:red; background-color:yellow"">ATTENTION a subscription renewed is very - notifications will stop functioning soon</span>
                                <span ng-show=""PID.Expired && PID.ExpiredByDays > 90"" style=""font-weight:bolder; color:red"">ATTENTION a subscription has not been renewed - notifications will not function</span>
                            </div>
                            <div ng-if=""!PID.Expired"">{{PID.Expires | date : 'dd MMMM yyyy'}}</div>
                        </td>
                    </tr>
                    <tr>
                        <td>
                            <h4 class=""leg-h4 ""><span>Users:</span></h4>
                        </td>
                        <td>
                            <div ng-show=""PID.isFreeForeverVersion"">Supported: unlimited - Active: {{PID.TotalSystemUsers}}</div>
                            <div ng-show=""!PID.isFreeForeverVersion && PID.additionalUsersLicenses == null"" >Included: {{PID.PlanInclusiveUsers}} Additional: {{PID.AddtionalUsers}} = {{PID.TotalLicensedUsers}} - Active:{{PID.TotalSystemUsers}}</div>
                            <div ng-show=""!PID.isFreeForeverVersion && PID.additionalUsersLicenses != null"" >Included: {{PID.PlanInclusiveUsers}} Additional: {{PID.AddtionalUsers}} = {{PID.PlanInclusiveUsers + PID.AddtionalUsers}} </div>
                        </td>
                    </tr>
                    <tr>
                        <td>
                            <h4 class=""leg-h4 ""><span>Documents:</span></h4>
                        </td>
                        <td>
                            <div ng-show=""PID.isFreeForeverVersion"">
                                <div>Supported Acknowledgements / Questionnaires: {{PID.o1}}</div>
                                <div>Active: Acknowledgements: {{PID.TotalAcknowledgements}} Questionnaires: {{PID.TotalQuestionnaires}}</div>
                            </div>
                            <div ng-hide=""PID.isFreeForeverVersion"">Supported: unlimited - Active: {{PID.TotalSystemDocuments}}</div>
                        </td>
                    </tr>
                </table>

            </div>
 
            <!-- -->
            <!-- Addtional Users Subscriptions -->
            <!-- -->

            <div ng-show=""!PID.isFreeForeverVersion && PID.additionalUsersLicenses != null"" >
                <strong>Addtional Users Subscriptions:</strong>
            </div>
            <div ng-show=""!PID.isFreeForeverVersion && PID.additionalUsersLicenses != null"" >
                <table width=""100%"" class=""dataTable "">
                    <tr>
                        <td width=""20%"">Addtional Users annual subscription id</td>
                        <td width=""10%"">Subscription renewal due</td>
                        <td>Additional Users</td>
                    </tr>
                    <tr ng-repeat=""UPID in PID.additionalUsersLicenses"" >
                        <td>{{UPID.UsersId}}</td>
                        <td>
                        <div data-ng-if=""UPID.Expired"" style=""color:red;"">{{UPID.Expires | date : 'dd MMMM yyyy'}} 
                            <span ng-show=""UPID.Expired && UPID.ExpiredByDays <= 30"" style=""font-weight:bold; color:orange"">Please upload the replacement licene file</span>
                            <span ng-show=""UPID.Expired && UPID.ExpiredByDays > 30 && UPID.ExpiredByDays <= 60"" style=""font-weight:bold; color:orange"">WARNING subscription renewal is overdue</span>
                            <span ng-show=""UPID.Expired && UPID.ExpiredByDays > 60 && UPID.ExpiredByDays <= 90"" style=""font-weight:bolder; color:red; background-color:yellow;"">ATTENTION a subscription is very overdue</span>
                            <span ng-show=""UPID.Expired && UPID.ExpiredByDays > 90"" style=""font-weight:bolder; color:red;"">ATTENTION subscription has not been renewed</span>
                        </div>
                        <div data-ng-if=""!UPID.Expired"">{{UPID.Expires | date : 'dd MMMM yyyy'}}</div>
                        </td>
                        <td>{{UPID.AddtionalUsers}}</td>
                    </tr>
                </table>            
            </div>

            <!-- -->
            <!-- OPtions Subscriptions -->
            <!-- -->

            <div ng-show=""PID.optionsLicenses != null"" >
                <div><strong>Optional Feature Subscriptions:</strong></div>
            </div>
            <div ng-show=""PID.optionsLicenses != null"" >
                <table width=""100%"" class=""dataTable "">
                    <tr>
                        <td width=""20%"">Optional feature annual subscription id</td>
                        <td width=""10%"">Subscription renewal due</td>
                        <td>Feature</td>
                    </tr>
                    <tr ng-repeat=""UPID in PID.optionsLicenses"" >
                        <td>{{UPID.UsersId}}</td>
                        <td>
                        <div data-ng-if=""UPID.Expired"" style=""color:red;"">{{UPID.Expires | date : 'dd MMMM yyyy'}} 
                            <span ng-show=""UPID.Expired && UPID.ExpiredByDays <= 30"" style=""font-weight:bold; color:orange"">Please upload the replacement licene file</span>
                            <span ng-show=""UPID.Expired && UPID.ExpiredByDays > 30 && UPID.ExpiredByDays <= 60"" style=""font-weight:bold; color:orange"">WARNING subscription renewal is overdue</span>
                            <span ng-show=""UPID.Expired && UPID.ExpiredByDays > 60 && UPID.ExpiredByDays <= 90"" style=""font-weight:bolder; color:red; background-color:yellow;"">ATTENTION a subscription is very overdue</span>
                            <span ng-show=""UPID.Expired && UPID.ExpiredByDays > 90"" style=""font-weight:bolder; color:red;"">ATTENTION subscription has not been renewed</span>
                        </div>
                        <div data-ng-if=""!UPID.Expired"">{{UPID.Expires | date : 'dd MMMM yyyy'}}</div>
                        </td>
                        <td>{{GetOptionName(UPID)}}</td>
                    </tr>
                </table>            
            </div>

            <div ng-show=""!PID.isFreeForeverVersion && PID.additionalUsersLicenses != null"" >
                <strong>Total Users Supported:</strong>&nbsp;{{PID.TotalLicensedUsers}} - Active: {{PID.TotalSystemUsers}}
            </div>

            <div ng-show=""PID.isFreeForeverVersion && PID.o1 < PID.TotalAcknowledgements && PID.o1 > PID.TotalQuestionnaires"">
                <div>&nbsp;</div>
                <span style=""color:red;font-weight:bold"">Your Free Forever edition has reached its supported documents limit for Acknowledgements, purchase an annual subscription for at least {{PID.TotalSystemUsers}} users to support unlimited documents.</span>
                <div>&nbsp;</div>
            </div>

            <div ng-show=""PID.isFreeForeverVersion && PID.o1 < PID.TotalQuestionnaires && PID.o1 > PID.TotalAcknowledgements"">
                <div>&nbsp;</div>
                <span style=""color:red;font-weight:bold"">Your Free Forever edition has reached its supported documents limit for Questionnaires, purchase an annual subscription for at least {{PID.TotalSystemUsers}} users to support unlimited documents.</span>
                <div>&nbsp;</div>
            </div>

            <div ng-show=""PID.isFreeForeverVersion && PID.o1 < PID.TotalQuestionnaires && PID.o1 < PID.TotalAcknowledgements"">
                <div>&nbsp;</div>
                <span style=""color:red;font-weight:bold"">Your Free Forever edition has reached its supported documents limit for Acknowledgements and Questionnaires, purchase an annual subscription for at least {{PID.TotalSystemUsers}} users to support unlimited documents.</span>
                <div>&nbsp;</div>
            </div>

            <div ng-show=""!PID.isFreeForeverVersion && PID.TotalLicensedUsers < PID.TotalSystemUsers"">
                <div>&nbsp;</div>
                <span style=""color:red;font-weight:bold"">All supported users are active and an additional users subscription must be purchased for at least {{PID.TotalSystemUsers-PID.TotalLicensedUsers}} addtional users.</span>
                <div>&nbsp;</div>
            </div>

            <div>
                <table>
                    <tr>
                        <td>
                            <a ng-show=""azurewebsiteIsOK && PID.LicenceIsValid && PID.o1=='5'"" class=""btn btn-success"" ng-click=""Subscribe($event)"">Purchase Annual Subscription</a>
                            <a ng-show=""azurewebsiteIsOK && PID.LicenceIsValid && PID.optionsLicenses == null"" class=""btn btn-success"" ng-click=""SubscribeSdk($event)"">Purchase SDK Subscription</a>
                            <a ng-show=""azurewebsiteIsOK && PID.LicenceIsValid && PID.o1!='5'"" class=""btn btn-success"" ng-click=""SubscribeAdditionalUsers($event)"">Purchase Additional Users Annual Subscription</a>
                        </td>
                        <td>
                            <a ng-show=""azurewebsiteIsOK"" class=""btn btn-success"" ng-click=""UploadLicence($event)"">Upload Licence File</a>
                            <a ng-show=""PID.isDEBUG"" class=""btn btn-success"" ng-click=""ResetPidData($event)"">!!!RESET PID DATA!!!</a>
                            <div ng-hide=""State != 'Done' || azurewebsiteIsOK || (!PID.LicenceIsValid && State == 'Done' && PID.LicenceErrorCode==900) "" style=""color:red"">Please check internet connectivity as the internet end point {{lfsJsConstants.lfsPidService}} is not accessible.</div>
                        </td>
                    </tr>
                </table>
            </div>
        </div>
    </div>     
    
    <!-- -->
    <!-- Licence details were not provided during installation, please enter them in the fields below to activate Zenvera for this SharePoint farm. -->  
    <!-- -->

    <div ng-show=""!PID.LicenceIsValid && State == 'Done' && PID.LicenceErrorCode==900"">
        <div ng-form=""licenceForm"" ng-submit=""false;"">
            <div>
                <p><strong>Licence details were not provided during installation, please enter them in the fields below to activate Zenvera for this SharePoint farm.</strong></p>
            </div>
            <table style=""width: 100%"">
                <tr>
                    <td style=""width:20%"">Enter your organisation's ID:</td>
                    <td >
                        <input type=""text"" name=""newPIDGuid"" ng-model=""licence.PIDGuid"" required ng-minlength=""32""  ng-maxlength=""36"" style=""width:100%""/>
                        <div>
                            <span style=""color:red"" ng-show=""licenceForm.newPIDGuid.$invalid"">
                                <span ng-show=""licenceForm.newPIDGuid.$error.required"">Value is required.</span>
                                <span ng-show=""licenceForm.newPIDGuid.$error.maxlength"">Value is too long.</span>
                                <span ng-show=""licenceForm.newPIDGuid.$error.minlength"">Value is too short.</span>
                            </span>
                        </div>
                    </td>
                </tr>
                <tr>
                    <td>Enter your farms PID key:</td>
                    <td>
                        <!--<input type=""text"" name=""newPID"" ng-model=""licence.PID"" required ng-minlength=""100"" ng-maxnlength=""750"" style=""width:100%""/>-->
                        <textarea rows=""5"" name=""newPID"" ng-model=""licence.PID"" required ng-minlength=""100"" ng-maxlength=""750"" style=""width:100%""></textarea>
                        <div>
                            <span style=""color:red"" ng-show=""licenceForm.newPID.$invalid"">
                                <span ng-show=""licenceForm.newPID.$error.required"">Value is required.</span>
                                <span ng-show=""licenceForm.newPID.$error.maxlength"">Value is too long.</span>
                                <span ng-show=""licenceForm.newPID.$error.minlength"">Value is too short.</span>
                            </span>
                        </div>
                    </td>
                </tr>
                <tr>
                    <td >&nbsp;</td>
                    <td>
                        <button style=""position:relative;margin-left:10px;"" class=""btn btn-success"" ng-click=""ActivateLicence($event)"" ng-disabled=""licenceForm.$invalid"">Activate Licence</button>                        
                    </td>
                </tr>
            </table>
        </div>
    </div>
</div>
<script type=""text/javascript"">
    function showDialog() {
        $rau(""#dialog-modal"").dialog(
        {
            width: 600,
            height: 400,
            open: function (event, ui) {
                var textarea = $rau('<textarea style=""height: 276px;"">');
                $rau(textarea).redactor({
                    focus: true,
                    maxHeight: 300,
                    initCallback: function () {
                        this.code.set('<p>Lorem...</p>');
                    }
                });
            }
        });
    }
</script>

" );
        }

        /// <summary>
        /// Runs from OnInit. It installs the render delegate first and then hooks Load, and both
        /// happen before the Load phase because Init always precedes it.
        /// </summary>
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute( "Microsoft.VisualStudio.SharePoint.ProjectExtensions.CodeGenerators.SharePointWebPartCodeGenerator", "12.0.0.0" )]
        private void InitializeControl() {
            // Passing this as __ctrl sets the render delegate on this part itself, not on a child
            // control.
            this.__BuildControlTree( this );
            // Each call adds another subscription, so invoking InitializeControl a second time
            // would make Page_Load run twice per request.
            this.Load += new System.EventHandler( this.Page_Load );
        }

        /// <summary>
        /// These Eval overloads are data-binding helpers that resolve an expression path against
        /// the page's current data item.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute( global::System.ComponentModel.EditorBrowsableState.Never )]
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute( "Microsoft.VisualStudio.SharePoint.ProjectExtensions.CodeGenerators.SharePointWebPartCodeGenerator", "12.0.0.0" )]
        protected virtual object Eval( string expression ) {
            // Page.GetDataItem returns the item on top of the page's data-binding stack and throws
            // InvalidOperationException when that stack is empty. This overload therefore only
            // works while a data-binding call is in progress.
            return System.Web.UI.DataBinder.Eval( Page.GetDataItem(), expression );
        }

        /// <summary>
        /// This overload formats the resolved value with a composite format string. For example,
        /// the expression Expires with format {0:d} yields that date in short-date form.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute( global::System.ComponentModel.EditorBrowsableState.Never )]
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute( "Microsoft.VisualStudio.SharePoint.ProjectExtensions.CodeGenerators.SharePointWebPartCodeGenerator", "12.0.0.0" )]
        protected virtual string Eval( string expression, string format ) {
            // Shares the same precondition as the single-argument overload: it must be called
            // during data binding, or GetDataItem throws.
            return System.Web.UI.DataBinder.Eval( Page.GetDataItem(), expression, format );
        }
        #endregion
    }
}
