// Deponent Time Estimate Report: the designated time of each deponent by highlighter, for the selected
// depositions or designation lists, as an Excel workbook.
function generateReport(settings, context) {
    var seen = {}, designations = [];
    context.items.forEach(function (item) {
        var found = item.mediaType === 'Deposition' ? oblaro.case.designations.forDeposition(item.recordId)
            : oblaro.case.designations.forScript(item.recordId);
        found.forEach(function (d) { if (!seen[d.id]) { seen[d.id] = true; designations.push(d); } });
    });
    if (designations.length === 0) throw new Error('Select depositions or designation lists that hold designations.');

    var names = {};
    oblaro.case.highlighters.all().forEach(function (h) { names[h.id] = h.description; });
    var seconds = {}, highlighters = [];
    designations.forEach(function (d) {
        var deponent = d.deponent || '(no deponent)';
        var row = seconds[deponent] = seconds[deponent] || {};
        if (highlighters.indexOf(d.highlighterId) < 0) highlighters.push(d.highlighterId);
        row[d.highlighterId] = (row[d.highlighterId] || 0) + d.durationSeconds;
    });

    oblaro.lib.load('xlsx');
    // times as Excel durations (days), shown as hours, minutes and seconds
    function time(s) { return { t: 'n', v: s / 86400, z: '[h]:mm:ss' }; }
    var rows = [['Deponent'].concat(highlighters.map(function (id) { return names[id] || 'Highlighter ' + id; }), ['Total'])];
    Object.keys(seconds).sort().forEach(function (deponent) {
        var row = seconds[deponent], total = 0;
        var cells = highlighters.map(function (id) { total += row[id] || 0; return time(row[id] || 0); });
        rows.push([deponent].concat(cells, [time(total)]));
    });
    var workbook = XLSX.utils.book_new();
    XLSX.utils.book_append_sheet(workbook, XLSX.utils.aoa_to_sheet(rows), 'Time Estimate');
    return oblaro.output.save('Deponent Time Estimate.xlsx', new Uint8Array(XLSX.write(workbook, { type: 'array', bookType: 'xlsx' })));
}
