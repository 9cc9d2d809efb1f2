// The notifications summary: documentChart_controller charts the chosen document's cycles (from its
// row of GetRecentNotifications in documentIdModel): per cycle it had, the recipients who completed
// it, those outstanding and those the mail did not reach.
angular.module('notificationsSummaryApp').controller('documentChart_controller', ['$scope', 'documentIdModel', function ($scope, documentIdModel) {
    $scope.chart = null;

    function outstanding(total, done) {
        return Math.max(total - done, 0);
    }

    $scope.$watch(function () { return documentIdModel.document; }, function (doc) {
        if (!doc) {
            $scope.chart = null;
            return;
        }
        var data = [['Cycle', 'Completed', 'Outstanding', 'Not sent']];
        if (doc.HadNotificationCycle) {
            data.push(['Notifications', doc.NoNotifySentOk, outstanding(doc.NoNotifications, doc.NoNotifySentOk + doc.NoNotifySendErorrs), doc.NoNotifySendErorrs]);
        }
        if (doc.HadAcknowledgementCycle) {
            data.push(['Acknowledgements', doc.NoAcknowledgements, outstanding(doc.NoAcknowledgementRecipients, doc.NoAcknowledgements), doc.NoAckSendErrors]);
        }
        if (doc.HadSurveyCycle) {
            data.push(['Questionnaires', doc.NoResponses, outstanding(doc.NoRequestedResponses, doc.NoResponses), doc.NoSurveySendErrors]);
        }
        $scope.chart = data.length > 1 ? {
            type: 'BarChart',
            data: data,
            options: { title: doc.Title + ' (' + doc.Version + ')', colors: ['#109618', '#ff9900', '#dc3912'] }
        } : null;
    });
}]);
