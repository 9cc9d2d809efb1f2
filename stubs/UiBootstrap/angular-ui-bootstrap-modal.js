// Stand-in for UI Bootstrap's modal (module ui.bootstrap.modal), the attribute directive `modal`
// of <div modal="showModal" close="ok()">: it shows its element as a dialog over a backdrop while
// the expression is true and hides it when it is false; Escape or a click on the backdrop calls the
// close expression. Not UI Bootstrap's own code; see the README. host/frontend serves it as
// rauMVC/ajs/angular-ui-bootstrap-modal.js and .min.js, the names the code loads.
angular.module('ui.bootstrap.modal', []).directive('modal', ['$document', function ($document) {
    return {
        restrict: 'A',
        link: function (scope, element, attrs) {
            var backdrop = angular.element('<div class="modal-backdrop"></div>'),
                body = angular.element($document[0].body),
                shown = false;

            function close() {
                if (shown && attrs.close) {
                    scope.$apply(attrs.close);
                }
            }

            function onKey(e) {
                if (e.which === 27 || e.keyCode === 27) {
                    close();
                }
            }

            element.addClass('modal');
            element.css('display', 'none');
            backdrop.on('click', close);

            scope.$watch(attrs.modal, function (value) {
                shown = !!value;
                if (shown) {
                    body.append(backdrop);
                    element.css('display', 'block');
                    $document.on('keydown', onKey);
                } else {
                    element.css('display', 'none');
                    backdrop.remove();
                    $document.off('keydown', onKey);
                }
            });

            scope.$on('$destroy', function () {
                backdrop.remove();
                $document.off('keydown', onKey);
            });
        }
    };
}]);
