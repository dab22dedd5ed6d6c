// Transcript to SubRip Captions: the synced lines of each selected deposition's transcript as SubRip (.srt)
// captions, one file per video segment, named after the segment's video file.
function exportCaptions(settings, context) {
    var saved = [];
    context.items.filter(function (item) { return item.mediaType === 'Deposition'; }).forEach(function (item) {
        var lines = oblaro.media.transcript(item.recordId).filter(function (l) { return l.isSynced && !l.isRedacted; });
        oblaro.case.segments.forDeposition(item.recordId).forEach(function (segment) {
            var cues = lines.filter(function (l) { return l.videoId === segment.videoId; });
            if (cues.length === 0) return;
            var text = cues.map(function (l, n) {
                return (n + 1) + '\n' + time(l.videoStartSeconds) + ' --> ' + time(l.videoStopSeconds) + '\n' + l.text + '\n';
            }).join('\n');
            var name = segment.filename ? segment.filename.replace(/^.*[\\\/]/, '').replace(/\.[^.]*$/, '') : segment.barcode;
            saved.push(oblaro.output.saveText(name + '.srt', text));
        });
    });
    if (saved.length === 0) throw new Error('Select a deposition whose transcript is synced to its video.');
    return saved;
}

// seconds as SubRip's hh:mm:ss,mmm
function time(seconds) {
    var ms = Math.round(seconds * 1000);
    function pad(n, width) { return String(n).padStart(width, '0'); }
    return pad(Math.floor(ms / 3600000), 2) + ':' + pad(Math.floor(ms / 60000) % 60, 2) + ':' + pad(Math.floor(ms / 1000) % 60, 2) + ',' + pad(ms % 1000, 3);
}
