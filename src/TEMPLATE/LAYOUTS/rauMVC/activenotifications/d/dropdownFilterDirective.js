// The directive `dropdown-filter` of the active notifications report: a labelled drop-down of
// options ({ name, value }, each value once) with an "All" entry (value "0"), which calls
// on-select with the chosen value.
angular.module('activeNotificationsApp').directive('dropdownFilter', function () {
    return {
        restrict: 'A',
        scope: { label: '@', options: '=', selected: '=', onSelect: '&' },
        template: '<label>{{label}}: <select ng-model="selected" ng-change="onSelect({value: selected})" ' +
            'ng-options="option.value as option.name for option in options | unique:\'value\' | orderBy:\'name\'">' +
            '<option value="">All</option></select></label>'
    };
});
