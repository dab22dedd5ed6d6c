using OblaRo.Data;

namespace OblaRo.Models;

/// <summary>
/// All three settings are nullable and independent, so a note may save volume without rate or mute.
/// </summary>
public abstract class AudiovisualAnnotationAttributes<TSelf> : AnnotationAttributesBase<TSelf>, IPlaybackAttributes
    where TSelf : AudiovisualAnnotationAttributes<TSelf>, new()
{
    /// <summary>
    /// Base fields are registered first, then the three playback fields on the concrete TSelf type.
    /// </summary>
    protected override void FillSerializableFields(IDataFields fields) {
        base.FillSerializableFields(fields);
        // Keys are the names stored with the note; renaming one leaves previously saved values
        // unread.
        fields.ForType<TSelf>()
            .Add("PlaybackRate",   r => r.PlaybackRate,   (r, v) => r.PlaybackRate = v)
            .Add("PlaybackVolume", r => r.PlaybackVolume, (r, v) => r.PlaybackVolume = v)
            .Add("PlaybackMuted",  r => r.PlaybackMuted,  (r, v) => r.PlaybackMuted = v);
    }

    /// <summary>
    /// Per-note playback rate, or null when nothing is saved.
    /// </summary>
    public float? PlaybackRate { get; set; }

    /// <summary>
    /// Per-note playback volume, or null when nothing is saved.
    /// </summary>
    public float? PlaybackVolume { get; set; }

    /// <summary>
    /// Per-note muted state, or null when nothing is saved.
    /// </summary>
    public bool? PlaybackMuted { get; set; }
}
