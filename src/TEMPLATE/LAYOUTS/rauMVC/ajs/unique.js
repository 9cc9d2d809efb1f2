// The angular filter `unique` (module rau.unique): the items of a list with the first of each
// value of the given property (or of the whole item when no property is given), in list order.
angular.module('rau.unique', []).filter('unique', function () {
    return function (items, property) {
        if (!angular.isArray(items)) {
            return items;
        }
        var seen = [], result = [];
        angular.forEach(items, function (item) {
            var value = property ? item[property] : item;
            if (seen.indexOf(value) < 0) {
                seen.push(value);
                result.push(item);
            }
        });
        return result;
    };
});
