// The notifications summary: documentSummary_controller lists the documents whose notification
// cycles have completed (GetRecentNotifications), by owner (GetAllOwners) and a page at a time,
// sorted by the column clicked; choosing one shows its recipients (GetDocumentSummary) in a dialog.
angular.module('notificationsSummaryApp').controller('documentSummary_controller',
    ['$scope', '$http', 'rauClientAccess', 'documentIdModel', function ($scope, $http, rauClientAccess, documentIdModel) {
        // Sortable columns of the service's view, by the names the table header gives.
        var columns = { Title: 'Title', Version: 'Version', ListTitle: 'ListTitle', Owner: 'Owner', Created: 'Created' };

        $scope.State = 'loading';
        $scope.Documents = [];
        $scope.Owners = [{ SID: '0', Name: 'All' }];
        $scope.ownerSid = '0';
        $scope.TotalRows = 0;
        $scope.TotalDocuments = 0;
        $scope.pageSize = 10;
        $scope.currentPage = 1;
        $scope.orderBy = 'Created';
        $scope.descending = true;
        $scope.Recipients = [];
        $scope.showDetails = false;

        function load() {
            $scope.State = 'loading';
            $http.get(rauClientAccess + 'GetRecentNotifications?pageNumber=' + ($scope.currentPage - 1) + '&pageSize=' + $scope.pageSize +
                '&orderBy=' + encodeURIComponent($scope.orderBy + ($scope.descending ? ' DESC' : ' ASC')) +
                '&ownerSid=' + encodeURIComponent($scope.ownerSid || '0')).success(function (data) {
                    angular.forEach(data, function (doc) {
                        doc.CreatedOn = documentIdModel.toDate(doc.CreatedOn);
                        doc.NotificationCycleCompleted = documentIdModel.toDate(doc.NotificationCycleCompleted);
                        doc.AcknowledgementCycleCompleted = documentIdModel.toDate(doc.AcknowledgementCycleCompleted);
                        doc.SurveyCycleCompleted = documentIdModel.toDate(doc.SurveyCycleCompleted);
                    });
                    $scope.Documents = data;
                    $scope.TotalRows = data.length > 0 ? data[0].TotalRows : 0;
                    $scope.TotalDocuments = data.length > 0 ? data[0].TotalDocuments : 0;
                    $scope.State = 'Done';
                }).error(function (data, status) {
                    $scope.Documents = [];
                    $scope.ErrorMessage = 'The notifications summary could not be read (HTTP ' + status + ').';
                    $scope.State = 'error';
                });
        }

        $scope.selectOwner = function () {
            $scope.currentPage = 1;
            load();
        };

        $scope.sort = function (column) {
            if (!columns[column]) {
                return;
            }
            $scope.descending = $scope.orderBy === columns[column] ? !$scope.descending : false;
            $scope.orderBy = columns[column];
            load();
        };

        $scope.pageChanged = function (page) {
            $scope.currentPage = page;
            load();
        };

        $scope.selectDocument = function (doc) {
            $scope.Document = doc;
            documentIdModel.set(doc);
            $scope.Recipients = [];
            $scope.RecipientsState = 'loading';
            $scope.showDetails = true;
            $http.get(rauClientAccess + 'GetDocumentSummary?versionsId=' + doc.VersionsId).success(function (data) {
                angular.forEach(data, function (recipient) {
                    recipient.Sent = documentIdModel.toDate(recipient.Sent);
                    recipient.Acknowledged = documentIdModel.toDate(recipient.Acknowledged);
                    recipient.Completed = documentIdModel.toDate(recipient.Completed);
                });
                $scope.Recipients = data;
                $scope.RecipientsState = 'Done';
            }).error(function () {
                $scope.RecipientsState = 'Done';
            });
        };

        $scope.closeDetails = function ($event) {
            // The dialog sits in the page's form: a click must not post it back.
            if ($event) {
                $event.preventDefault();
            }
            $scope.showDetails = false;
        };

        // The service gives 1900-01-01 (or .NET's minimum) for a date never set.
        $scope.DateIsRecent = function (date) {
            return angular.isDate(date) && date.getFullYear() > 1900;
        };

        $http.get(rauClientAccess + 'GetAllOwners').success(function (data) {
            $scope.Owners = [{ SID: '0', Name: 'All' }].concat(data);
            load();
        }).error(function () {
            load();
        });
    }]);
