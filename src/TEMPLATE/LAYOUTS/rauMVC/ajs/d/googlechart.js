// The angular attribute directive `google-chart` (module rau.googlechart): <div google-chart
// chart="chart"> draws chart = { type: 'BarChart' | 'PieChart', data: [[label, series...], [row
// label, values...], ...], options: { title, colors, isStacked } } as plain SVG in the element.
// Google's chart loader is an outside service, so the chart is drawn here from the given data only.
angular.module('rau.googlechart', []).directive('googleChart', function () {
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

    function pieChart(rows, colourOf) {
        var cx = 150, cy = 140, radius = 95, total = 0, angle = -Math.PI / 2, out = '', names = [];
        angular.forEach(rows, function (row) {
            total += number(row[1]);
        });
        if (total === 0) {
            return '<text x="' + cx + '" y="' + cy + '" font-size="12" text-anchor="middle">No data</text>';
        }
        angular.forEach(rows, function (row, i) {
            var value = number(row[1]), share = value / total;
            names.push(row[0] + ': ' + value + ' (' + Math.round(share * 100) + '%)');
            if (share >= 1) {
                out += '<circle cx="' + cx + '" cy="' + cy + '" r="' + radius + '" fill="' + colourOf(i) + '"></circle>';
            } else if (share > 0) {
                var end = angle + share * 2 * Math.PI;
                out += '<path d="M' + cx + ',' + cy +
                    ' L' + (cx + radius * Math.cos(angle)) + ',' + (cy + radius * Math.sin(angle)) +
                    ' A' + radius + ',' + radius + ' 0 ' + (share > 0.5 ? 1 : 0) + ',1 ' +
                    (cx + radius * Math.cos(end)) + ',' + (cy + radius * Math.sin(end)) + ' Z" fill="' + colourOf(i) + '"></path>';
                angle = end;
            }
        });
        return out + legend(names, colourOf, 290, 50);
    }

    function draw(element, chart) {
        if (!chart || !angular.isArray(chart.data) || chart.data.length === 0) {
            element.html('');
            return;
        }
        var options = chart.options || {}, palette = options.colors || colours,
            colourOf = function (i) { return palette[i % palette.length]; },
            series = chart.data[0].slice(1), rows = chart.data.slice(1),
            body = chart.type === 'PieChart' ? pieChart(rows, colourOf) : barChart(rows, series, colourOf, !!options.isStacked);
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
