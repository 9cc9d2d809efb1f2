/*
 * Renders the owner notifications summary as one block of fixed markup for a client-side angular
 * application to bind. The web part holds no data and handles no postbacks. OnInit builds the
 * control tree on every request, and BuildControlTree adds a single literal holding the stylesheet
 * links, the documents table, the pager and the details dialog templates. Everything shown in
 * those tables, the charts and the dialog is filled in by browser scripts from the client access
 * service. The class demands full trust of callers that link to it and of classes that inherit
 * from it, and it is hidden from the designer toolbox.
 */
using System;
using System.ComponentModel;
using System.Security.Permissions;
using System.Web.UI;
using System.Web.UI.WebControls.WebParts;

namespace Zenvera.Service.WebControls
{
    /// <summary>
    /// The owner notifications summary (Central Administration page lfsowners.aspx). It emits only
    /// fixed markup: stylesheet links, a heading and the notificationsSummaryApp container that the
    /// angular scripts registered by AdditionalPageHeadDelegate bind in the browser. No server data
    /// is written here; the scripts read it from /_vti_bin/rau/rauClientAccess.svc.
    /// </summary>
    [PermissionSet(SecurityAction.LinkDemand, Name = "FullTrust")]
    [PermissionSet(SecurityAction.InheritanceDemand, Name = "FullTrust")]
    [ToolboxItem(false)]
    public class rauNotificationsSummaryWebPart : WebPart
    {
        /// <summary>
        /// Query on the stylesheet URL, so browsers fetch the stylesheet again once the assembly
        /// version changes (as the scripts' ?ver= does).
        /// </summary>
        public string FileVersion = Zenvera.Service.Helpers.lfsAssembly.Version;

        /// <summary>
        /// Parameterless, as the web part manager and the ZenveraWebParts feature create it.
        /// </summary>
        public rauNotificationsSummaryWebPart()
        {
        }

        /// <summary>
        /// The markup is added in OnInit, so it is in the tree before Load and before rendering.
        /// </summary>
        protected override void OnInit(EventArgs e)
        {
            // The base call comes first so that the control's own initialization runs before any
            // children are added. That includes raising the Init event to handlers attached to
            // this web part; leaving the call out would silence those handlers.
            base.OnInit(e);
            // The tree is rebuilt on every request and holds only a literal, so there is no view
            // state or posted data to restore. For example, a document with 10 notifications, 8
            // sent and 2 failed, shows "8 of 10 sent, 2 not sent"; with 0 failures the warning
            // span stays hidden. Likewise the pager appears only when TotalRows exceeds pageSize:
            // 25 rows at 10 per page shows it, and 10 rows at 10 per page does not. Dates in the
            // dialog show only where the script's DateIsRecent accepts them, otherwise the cell is
            // empty.
            this.BuildControlTree();
        }

        /// <summary>
        /// Adds the markup as one literal child. The documents table is filled by
        /// documentSummary_controller; choosing a row stores the document in the documentIdModel
        /// and opens the details dialog, whose chart and questionnaire parts are bound by
        /// documentChart_controller and questionnaire_controller.
        /// </summary>
        private void BuildControlTree()
        {
            // LiteralControl writes its text unchanged, so FileVersion appears in the URL exactly
            // as the assembly reports it. With a version string V, the second link becomes
            // NotificationsSummaryStyles.css?V, while styles.css has no query and stays under the
            // browser's usual caching. The ng-show tests compare the exact strings 'loading',
            // 'error' and 'Done'. Bound names such as NoNotifySendErorrs must match the JSON
            // property names as spelled here, or the cell stays blank with no error. ng-cloak
            // keeps the raw {{ }} templates hidden until angular has compiled them.
            this.Controls.Add(new LiteralControl(@"
<!-- see AddtionalPageHeadDelegate for page injected <script> elements that are ?ver=ed -->
<link rel=""stylesheet"" href=""/_layouts/raumvc/sharedCSS/styles.css"" />
<link rel=""stylesheet"" href=""/_layouts/raumvc/notificationssummary/css/NotificationsSummaryStyles.css?" + this.FileVersion + @""" />

<h1 class=""leg-h1"">Notifications Summary</h1>
<div id=""notificationsSummaryApp"">
    <div id=""documentSummary"" ng-controller=""documentSummary_controller"" ng-cloak="""">
        <h3 class=""leg-h3 information"" ng-show=""State == 'loading'"">Please wait while the notifications summary is collated...</h3>
        <h3 class=""leg-h3 warning"" ng-show=""State == 'error'"">{{ErrorMessage}}</h3>
        <h3 class=""leg-h3 warning"" ng-show=""State == 'Done' && Documents.length == 0"">No completed notifications...</h3>
        <p>
            Filter by Owner: <select id=""ownerFilter"" ng-model=""ownerSid"" ng-options=""owner.SID as owner.Name for owner in Owners"" ng-change=""selectOwner()""></select>&nbsp;
            <span ng-show=""TotalDocuments > 0"">Documents notified: {{TotalDocuments}}</span>
        </p>
        <table id=""documentsTable"" class=""dataTable display"" ng-show=""Documents.length > 0"">
            <thead>
                <tr>
                    <th ng-click=""sort('Title')""><strong>Document</strong></th>
                    <th ng-click=""sort('Version')""><strong>Version</strong></th>
                    <th ng-click=""sort('ListTitle')""><strong>Location</strong></th>
                    <th ng-click=""sort('Owner')""><strong>Owner</strong></th>
                    <th ng-click=""sort('Created')""><strong>Published</strong></th>
                    <th><strong>Notifications</strong></th>
                    <th><strong>Acknowledgements</strong></th>
                    <th><strong>Questionnaires</strong></th>
                </tr>
            </thead>
            <tbody>
                <tr ng-repeat=""doc in Documents"" ng-class-odd=""'odd'"" ng-class-even=""'even'"" ng-click=""selectDocument(doc)"">
                    <td>{{doc.Title}}</td>
                    <td>{{doc.Version}}</td>
                    <td>{{doc.SiteTitle}} / {{doc.WebTitle}} / {{doc.ListTitle}}</td>
                    <td>{{doc.Owner}}</td>
                    <td>{{doc.CreatedOn | date:'medium'}}</td>
                    <td><span ng-show=""doc.HadNotificationCycle"">{{doc.NoNotifySentOk}} of {{doc.NoNotifications}} sent<span class=""warning"" ng-show=""doc.NoNotifySendErorrs > 0"">, {{doc.NoNotifySendErorrs}} not sent</span></span></td>
                    <td><span ng-show=""doc.HadAcknowledgementCycle"">{{doc.NoAcknowledgements}} of {{doc.NoAcknowledgementRecipients}} acknowledged<span class=""warning"" ng-show=""doc.NoAckSendErrors > 0"">, {{doc.NoAckSendErrors}} not sent</span></span></td>
                    <td><span ng-show=""doc.HadSurveyCycle"">{{doc.NoResponses}} of {{doc.NoRequestedResponses}} responded<span class=""warning"" ng-show=""doc.NoSurveySendErrors > 0"">, {{doc.NoSurveySendErrors}} not sent</span></span></td>
                </tr>
            </tbody>
        </table>
        <pagination ng-show=""TotalRows > pageSize"" total-items=""TotalRows"" page=""currentPage"" items-per-page=""pageSize"" max-size=""5"" boundary-links=""true"" on-select-page=""pageChanged(page)""></pagination>

        <div id=""documentDetails"" class=""docLifecycleDetails"" modal=""showDetails"" close=""closeDetails()"">
            <div class=""modal-header"">
                <h1 class=""leg-h1"">{{Document.Title}} ({{Document.Version}})</h1>
                <button type=""button"" class=""btn btn-success"" ng-click=""closeDetails($event)"">Done</button>
            </div>
            <div class=""modal-body"">
                <div>
                    <span ng-show=""DateIsRecent(Document.NotificationCycleCompleted)""><strong>Notifications completed: </strong>{{Document.NotificationCycleCompleted | date:'medium'}}</span>
                    <span ng-show=""DateIsRecent(Document.AcknowledgementCycleCompleted)""><strong> Acknowledgements completed: </strong>{{Document.AcknowledgementCycleCompleted | date:'medium'}}</span>
                    <span ng-show=""DateIsRecent(Document.SurveyCycleCompleted)""><strong> Questionnaires completed: </strong>{{Document.SurveyCycleCompleted | date:'medium'}}</span>
                </div>

                <div id=""documentChart"" ng-controller=""documentChart_controller"">
                    <div google-chart chart=""chart"" ng-show=""chart"" style=""height:250px; width:100%;""></div>
                </div>

                <h3 class=""leg-h3 information"" ng-show=""RecipientsState == 'loading'"">Please wait while the recipients are read...</h3>
                <table id=""recipientsTable"" class=""dataTable display"" ng-show=""Recipients.length > 0"">
                    <thead>
                        <tr><th><strong>Category</strong></th><th><strong>Recipient</strong></th><th><strong>Sent</strong></th><th><strong>Acknowledged</strong></th><th><strong>Completed</strong></th><th><strong>Comments</strong></th></tr>
                    </thead>
                    <tbody>
                        <tr ng-repeat=""recipient in Recipients"" ng-class-odd=""'odd'"" ng-class-even=""'even'"">
                            <td>{{recipient.Category}}</td>
                            <td>{{recipient.Name}}</td>
                            <td><span ng-show=""DateIsRecent(recipient.Sent)"">{{recipient.Sent | date:'medium'}}</span><span class=""warning"" ng-show=""recipient.ErrorMessage"">{{recipient.ErrorMessage}}</span></td>
                            <td><span ng-show=""DateIsRecent(recipient.Acknowledged)"">{{recipient.Acknowledged | date:'medium'}}</span></td>
                            <td><span ng-show=""DateIsRecent(recipient.Completed)"">{{recipient.Completed | date:'medium'}}</span></td>
                            <td>{{recipient.Comments}}</td>
                        </tr>
                    </tbody>
                </table>

                <div id=""questionnaireResults"" ng-controller=""questionnaire_controller"" ng-show=""Questions.length > 0"">
                    <h4 class=""leg-h4"">Questionnaire results ({{NumberOfResponsesRequested}} responses requested)</h4>
                    <div google-chart chart=""questionsChart"" ng-show=""questionsChart"" style=""height:250px; width:100%;""></div>
                    <table id=""questionsTable"" class=""dataTable display"">
                        <thead>
                            <tr><th><strong>Question</strong></th><th><strong>Responses</strong></th><th><strong>Correct</strong></th><th><strong>Incorrect</strong></th><th><strong>Un-answered</strong></th></tr>
                        </thead>
                        <tbody>
                            <tr ng-repeat=""question in Questions"" ng-class-odd=""'odd'"" ng-class-even=""'even'"">
                                <td>{{question.Title}}</td>
                                <td>{{question.NumberOfResponses}}</td>
                                <td>{{question.NumberCorrect}}</td>
                                <td>{{question.NumberIncorrect}}</td>
                                <td>{{question.NumberUnAnswered}}</td>
                            </tr>
                        </tbody>
                    </table>
                </div>
            </div>
            <div class=""modal-footer"">
                <button type=""button"" class=""btn btn-success"" ng-click=""closeDetails($event)"">Done</button>
            </div>
        </div>
    </div>
</div>
"));
        }
    }
}
