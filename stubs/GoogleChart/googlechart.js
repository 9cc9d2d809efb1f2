// Stand-in for the angular directive `google-chart` (module googlechart), which draws through
// Google's chart loader, an outside service: <div google-chart chart="chart"> draws chart = { type:
// 'BarChart', data: [[label, series...], [row label, values...], ...], options: { title, colors,
// isStacked } } as plain SVG in the element, from the given data only. Not the directive's own code;
// see the README. host/frontend serves it as rauMVC/ajs/d/googlechart.js, the name the code loads.
angular.module('googlechart', []).directive('googleChart', function () {
    var width = 600, height = 250, colours = ['#3366cc', '#dc3912', '#ff9900', '#109618', '#990099', '#0099c6'];

    function text(value) {
        return String(value === undefined || value === null ? '' : value)
            .replace(/&/g, '&amp;').replace(/</g, '&lt;').replace(/>/g, '&gt;').replace(/"/g, '&quot;');
    }

    function number(value) {
        var n = parseFloat(value);
        return isNaN(n) || n < 0 ? 0 : n;
    }

    function legend(names, colourOf, x, y) {
        var out = '';
        angular.forEach(names, function (name, i) {
            out += '<rect x="' + x + '" y="' + (y + i * 20) + '" width="12" height="12" fill="' + colourOf(i) + '"></rect>' +
                '<text x="' + (x + 18) + '" y="' + (y + i * 20 + 11) + '" font-size="12">' + text(name) + '</text>';
        });
        return out;
    }

    function barChart(rows, series, colourOf, stacked) {
        var left = 140, right = 430, top = 30, bottom = height - 10,
            band = (bottom - top) / Math.max(rows.length, 1), max = 0, out = '';
        angular.forEach(rows, function (row) {
            var sum = 0;
            for (var s = 1; s <= series.length; s++) {
                sum += number(row[s]);
                max = Math.max(max, number(row[s]));
            }
            if (stacked) {
                max = Math.max(max, sum);
            }
        });
        var scale = max > 0 ? (right - left - 30) / max : 0;
        angular.forEach(rows, function (row, r) {
            var y = top + r * band, x = left,
                barHeight = stacked ? band * 0.6 : band * 0.8 / series.length;
            out += '<text x="' + (left - 6) + '" y="' + (y + band / 2 + 4) + '" font-size="12" text-anchor="end">' + text(row[0]) + '</text>';
            for (var s = 1; s <= series.length; s++) {
                var value = number(row[s]), w = value * scale,
                    by = stacked ? y + band * 0.2 : y + band * 0.1 + (s - 1) * barHeight;
                out += '<rect x="' + (stacked ? x : left) + '" y="' + by + '" width="' + w + '" height="' + barHeight + '" fill="' + colourOf(s - 1) + '">' +
                    '<title>' + text(row[0]) + ' - ' + text(series[s - 1]) + ': ' + value + '</title></rect>';
                if (!stacked) {
                    out += '<text x="' + (left + w + 4) + '" y="' + (by + barHeight / 2 + 4) + '" font-size="11">' + value + '</text>';
                } else if (value > 0) {
                    out += '<text x="' + (x + w / 2) + '" y="' + (by + barHeight / 2 + 4) + '" font-size="11" fill="#fff" text-anchor="middle">' + value + '</text>';
                }
                x += w;
            }
        });
        out += '<line x1="' + left + '" y1="' + top + '" x2="' + left + '" y2="' + bottom + '" stroke="#999"></line>';
        return out + legend(series, colourOf, right + 20, top);
    }

    function draw(element, chart) {
        if (!chart || !angular.isArray(chart.data) || chart.data.length === 0) {
            element.html('');
            return;
        }
        var options = chart.options || {}, palette = options.colors || colours,
            colourOf = function (i) { return palette[i % palette.length]; },
            series = chart.data[0].slice(1), rows = chart.data.slice(1),
            body = barChart(rows, series, colourOf, !!options.isStacked);
        element.html('<svg xmlns="http://www.w3.org/2000/svg" class="rau-chart" width="100%" height="100%" viewBox="0 0 ' + width + ' ' + height +
            '" preserveAspectRatio="xMinYMin meet" font-family="Segoe UI, Arial, sans-serif">' +
            (options.title ? '<text x="10" y="18" font-size="13" font-weight="bold">' + text(options.title) + '</text>' : '') +
            body + '</svg>');
    }

    return {
        restrict: 'A',
        scope: { chart: '=' },
        link: function (scope, element) {
            scope.$watch('chart', function (chart) {
                draw(element, chart);
            }, true);
        }
    };
});
