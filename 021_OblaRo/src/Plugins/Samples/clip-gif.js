// Clip to Animated GIF: each selected clip as an animated GIF made by ffmpeg; a clip longer than ten seconds
// is sped up to last ten.
function exportGifs(settings, context) {
    var clips = context.items.filter(function (item) { return item.mediaType === 'Clip'; });
    if (clips.length === 0) throw new Error('Select a clip in the Media Bar.');
    return clips.map(function (item, n) {
        var clip = oblaro.case.clips.get(item.recordId);
        var speed = Math.max(1, clip.durationSeconds / 10);
        var result = oblaro.ffmpeg.run(clip, ['-an', '-vf', 'setpts=PTS/' + speed + ',fps=10,scale=480:-1'], clip.barcode + '.gif');
        oblaro.progress((n + 1) / clips.length, clip.name);
        return result.path;
    });
}
