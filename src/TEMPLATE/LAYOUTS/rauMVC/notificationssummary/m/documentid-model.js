// The notifications summary (web part rauNotificationsSummaryWebPart): the angular application
// notificationsSummaryApp, started on the web part's #notificationsSummaryApp element once the page
// and the controllers after this file are loaded, and its model documentIdModel, the document
// chosen in the summary, shared by the summary, chart and questionnaire controllers.
angular.module('notificationsSummaryApp', ['ui.bootstrap.pagination', 'template/pagination/pagination.html', 'ui.bootstrap.modal', 'googlechart'])
    .constant('rauClientAccess', '/_vti_bin/rau/rauClientAccess.svc/')
    .factory('documentIdModel', function () {
        return {
            // The chosen row of GetRecentNotifications and its VersionsId; null when none.
            document: null,
            versionsId: null,
            set: function (document) {
                this.document = document;
                this.versionsId = document ? document.VersionsId : null;
            },
            // WCF JSON dates come as "/Date(milliseconds+zone)/".
            toDate: function (value) {
                var m = /\/Date\((-?\d+)/.exec(value || '');
                return m ? new Date(parseInt(m[1], 10)) : value;
            }
        };
    });

angular.element(document).ready(function () {
    var app = document.getElementById('notificationsSummaryApp');
    if (app) {
        angular.bootstrap(app, ['notificationsSummaryApp']);
    }
});
