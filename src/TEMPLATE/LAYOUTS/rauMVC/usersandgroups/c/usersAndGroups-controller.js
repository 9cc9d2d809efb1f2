// The users and groups report (web part lfsUsersAndGroupsWebPart, #uandgApp): usersAndGroups_controller
// lists the groups and audiences the service application resolved (GetGroupsAndAudiences) and shows a
// group's members (GetGroupMembers) in a dialog.
(function () {
    var service = '/_vti_bin/rau/rauClientAccess.svc/';

    // The buttons sit in the page's form: a click must not post it back.
    function stay($event) {
        if ($event) {
            $event.preventDefault();
        }
    }

    // WCF JSON dates come as "/Date(milliseconds+zone)/".
    function toDate(value) {
        var m = /\/Date\((-?\d+)/.exec(value || '');
        return m ? new Date(parseInt(m[1], 10)) : value;
    }

    // Recipient types as the service names them: SharePoint groups, and Active Directory
    // security groups and distribution lists.
    function groupType(type) {
        return type === 'SPGroup' ? 'SharePoint' : (type === 'SecGroup' || type === 'DistList') ? 'Domain' : type;
    }

    angular.module('usersAndGroupsApp', ['ui.bootstrap.modal'])
        .controller('usersAndGroups_controller', ['$scope', '$http', '$filter', function ($scope, $http, $filter) {
            $scope.Groups = [];
            $scope.State = 'loading';
            $scope.showModal = false;
            $scope.selectedGroup = null;

            $http.get(service + 'GetGroupsAndAudiences').success(function (data) {
                angular.forEach(data, function (group) {
                    group.type = groupType(group.Type);
                    group.Created = toDate(group.Created);
                    group.LastVerified = toDate(group.LastVerified);
                    group.MembershipLastResolved = toDate(group.MembershipLastResolved);
                });
                $scope.Groups = data;
                $scope.State = 'Done';
            }).error(function () {
                $scope.State = 'Done';
            });

            // The list as the page shows it (text filter, type filter, ordered by type), so that
            // $index picks the group that was clicked.
            function shownGroups() {
                var groups = $filter('filter')($scope.Groups, $scope.string);
                groups = $filter('filter')(groups, $scope.type);
                return $filter('orderBy')(groups, 'type');
            }

            $scope.getGroupMembers = function (index) {
                var group = shownGroups()[index];
                if (!group) {
                    return;
                }
                $scope.selectedGroup = group;
                group.users = [];
                $http.get(service + 'GetGroupMembers?groupSID=' + encodeURIComponent(group.SID)).success(function (data) {
                    angular.forEach(data, function (user) {
                        user.LastVerified = toDate(user.LastVerified);
                        user.UserDeletedFromGroupOn = toDate(user.UserDeletedFromGroupOn);
                    });
                    group.users = data;
                });
            };

            $scope.expand = function (group, $event) {
                stay($event);
                $scope.selectedGroup = group;
                $scope.showModal = true;
            };

            $scope.ok = function ($event) {
                stay($event);
                $scope.showModal = false;
            };

            $scope.reset = function ($event) {
                stay($event);
                $scope.type = undefined;
                $scope.string = undefined;
            };

            // The service gives 1900-01-01 for a date never set.
            $scope.DateIsRecent = function (date) {
                return angular.isDate(date) && date.getFullYear() > 1900;
            };
        }]);

    angular.element(document).ready(function () {
        var app = document.getElementById('uandgApp');
        if (app) {
            angular.bootstrap(app, ['usersAndGroupsApp']);
        }
    });
})();
