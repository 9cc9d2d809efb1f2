// The directive `active-notifications` of the active notifications report: the notification cycles
// not yet completed (GetActiveNotifications), a page at a time, filtered by owner or by document
// (the choices from GetActiveNotificationsOwnersAndTitles; the service applies one of the two).
angular.module('activeNotificationsApp').directive('activeNotifications', ['$http', 'rauClientAccess', function ($http, rauClientAccess) {
    // The service's EmailTemplateCategoryDescriptions, indexed by category.
    var categories = ['Notification', 'Acknowledgement Reminder', 'Acknowledgement Overdue', 'Acknowledgement Owner Summary', '',
        'Questionnaire', 'Questionnaire Reminder', 'Questionnaire Overdue', 'Questionnaire Owner Summary'];

    // WCF JSON dates come as "/Date(milliseconds+zone)/"; the service gives 1900-01-01 for none.
    function toDate(value) {
        var m = /\/Date\((-?\d+)/.exec(value || '');
        var date = m ? new Date(parseInt(m[1], 10)) : null;
        return date && date.getFullYear() > 1900 ? date : null;
    }

    // "text;#value" as the service joins them.
    function split(joined) {
        var at = joined.lastIndexOf(';#');
        return at < 0 ? { name: joined, value: joined } : { name: joined.substring(0, at), value: joined.substring(at + 2) };
    }

    return {
        restrict: 'A',
        scope: {},
        template:
            '<h3 class="leg-h3 information" ng-show="State == \'loading\'">Please wait while the active notifications are read...</h3>' +
            '<h3 class="leg-h3 warning" ng-show="State == \'error\'">{{ErrorMessage}}</h3>' +
            '<h3 class="leg-h3 warning" ng-show="State == \'Done\' && Notifications.length == 0">No active notifications...</h3>' +
            '<p class="an-filters">' +
            '<span dropdown-filter label="Filter by Owner" options="Owners" selected="filter.ownerSid" on-select="selectOwner(value)"></span>&nbsp;' +
            '<span dropdown-filter label="Filter by Document" options="Documents" selected="filter.documentId" on-select="selectDocument(value)"></span>&nbsp;' +
            '<span ng-show="TotalRows > 0">Active notifications: {{TotalRows}}</span>' +
            '</p>' +
            '<table class="dataTable display an-table" ng-show="Notifications.length > 0">' +
            '<thead><tr><th>Document</th><th>Version</th><th>Location</th><th>Owner</th><th>Category</th><th>Published</th>' +
            '<th>Due</th><th>Recipients</th><th>Sent</th><th>Not sent</th><th>Reminders sent / due</th><th>Completion due</th></tr></thead>' +
            '<tbody><tr ng-repeat="n in Notifications" ng-class-odd="\'odd\'" ng-class-even="\'even\'">' +
            '<td>{{n.Title}}</td><td>{{n.Version}}</td><td>{{n.WebTitle}} / {{n.ListTitle}}</td><td>{{n.Owner}}</td>' +
            '<td>{{categoryName(n.Category)}}</td><td>{{n.Published | date:\'medium\'}}</td><td>{{n.DueOn | date:\'medium\'}}</td>' +
            '<td>{{n.Recipients}}</td><td>{{n.SentSuccessfully}}</td><td ng-class="{warning: n.ErroredOnSend > 0}">{{n.ErroredOnSend}}</td>' +
            '<td>{{n.ReminderCyclesSent}} / {{n.ReminderCyclesDue}}</td><td>{{n.CompletionDueOn | date:\'medium\'}}</td>' +
            '</tr></tbody></table>' +
            '<pagination ng-show="TotalRows > pageSize" total-items="TotalRows" page="currentPage" items-per-page="pageSize" ' +
            'max-size="5" boundary-links="true" on-select-page="pageChanged(page)"></pagination>',
        link: function (scope) {
            scope.State = 'loading';
            scope.Notifications = [];
            scope.Owners = [];
            scope.Documents = [];
            scope.TotalRows = 0;
            scope.pageSize = 10;
            scope.currentPage = 1;
            scope.filter = { ownerSid: null, documentId: null };

            scope.categoryName = function (category) {
                return categories[category] || String(category);
            };

            function load() {
                scope.State = 'loading';
                $http.get(rauClientAccess + 'GetActiveNotifications?pageNumber=' + (scope.currentPage - 1) + '&pageSize=' + scope.pageSize +
                    '&ownerSid=' + encodeURIComponent(scope.filter.ownerSid || '0') +
                    '&documentUniqueId=' + encodeURIComponent(scope.filter.documentId || '0')).success(function (data) {
                        angular.forEach(data, function (n) {
                            n.Published = toDate(n.Published);
                            n.DueOn = toDate(n.DueOn);
                            n.CompletionDueOn = toDate(n.CompletionDueOn);
                        });
                        scope.Notifications = data;
                        scope.TotalRows = data.length > 0 ? data[0].TotalRows : 0;
                        scope.State = 'Done';
                    }).error(function (data, status) {
                        scope.Notifications = [];
                        scope.TotalRows = 0;
                        scope.ErrorMessage = 'The active notifications could not be read (HTTP ' + status + ').';
                        scope.State = 'error';
                    });
            }

            // The owner and the document filters exclude each other, as the service applies one.
            scope.selectOwner = function (value) {
                scope.filter.ownerSid = value;
                scope.filter.documentId = null;
                scope.currentPage = 1;
                load();
            };

            scope.selectDocument = function (value) {
                scope.filter.documentId = value;
                scope.filter.ownerSid = null;
                scope.currentPage = 1;
                load();
            };

            scope.pageChanged = function (page) {
                scope.currentPage = page;
                load();
            };

            $http.get(rauClientAccess + 'GetActiveNotificationsOwnersAndTitles').success(function (data) {
                angular.forEach(data, function (row) {
                    scope.Owners.push(split(row.Owner));
                    scope.Documents.push(split(row.UniqueTitle));
                });
                load();
            }).error(function () {
                load();
            });
        }
    };
}]);
