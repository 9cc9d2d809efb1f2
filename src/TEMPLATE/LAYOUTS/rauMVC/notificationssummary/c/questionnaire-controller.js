// The notifications summary: questionnaire_controller shows the results of the chosen document's
// questionnaire (GetQuestionnaireResults: the JSON text the notification job stored, the number of
// responses requested and, per question, the correct, incorrect and unanswered responses).
angular.module('notificationsSummaryApp').controller('questionnaire_controller', ['$scope', '$http', 'rauClientAccess', 'documentIdModel',
    function ($scope, $http, rauClientAccess, documentIdModel) {
        $scope.Questions = [];
        $scope.NumberOfResponsesRequested = 0;
        $scope.questionsChart = null;

        function show(results) {
            var questions = [];
            // The job's serialiser writes the questions as [{ Key, Value }]; a plain object is
            // read the same way.
            angular.forEach(results.Qs || [], function (entry) {
                questions.push(entry && entry.Value ? entry.Value : entry);
            });
            $scope.Questions = questions;
            $scope.NumberOfResponsesRequested = results.NumberOfResponsesRequested || 0;
            var data = [['Question', 'Correct', 'Incorrect', 'Un-answered']];
            angular.forEach(questions, function (q) {
                data.push([q.Title, q.NumberCorrect, q.NumberIncorrect, q.NumberUnAnswered]);
            });
            $scope.questionsChart = questions.length > 0 ? { type: 'BarChart', data: data, options: { isStacked: true, colors: ['#109618', '#dc3912', '#999999'] } } : null;
        }

        $scope.$watch(function () { return documentIdModel.versionsId; }, function (versionsId) {
            show({});
            if (!versionsId) {
                return;
            }
            $http.get(rauClientAccess + 'GetQuestionnaireResults?versionsId=' + versionsId).success(function (data) {
                // The operation answers a JSON string holding the JSON text: read it down to the object.
                for (var depth = 0; depth < 2 && angular.isString(data) && data.length > 0; depth++) {
                    try {
                        data = angular.fromJson(data);
                    } catch (e) {
                        data = {};
                    }
                }
                if (versionsId === documentIdModel.versionsId && angular.isObject(data)) {
                    show(data);
                }
            });
        });
    }]);
