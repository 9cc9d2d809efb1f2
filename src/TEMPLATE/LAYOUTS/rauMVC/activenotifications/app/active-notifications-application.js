// The active notifications report (web part lfsActiveNotificationsWebPart): the angular application
// activeNotificationsApp, started on the web part's #activeNotificationsApp element once the page
// and the directives after this file (activeNotifications, dropdownFilter) are loaded.
angular.module('activeNotificationsApp', ['ui.bootstrap.pagination', 'template/pagination/pagination.html', 'ui.unique'])
    .constant('rauClientAccess', '/_vti_bin/rau/rauClientAccess.svc/');

angular.element(document).ready(function () {
    var app = document.getElementById('activeNotificationsApp');
    if (app) {
        angular.bootstrap(app, ['activeNotificationsApp']);
    }
});
