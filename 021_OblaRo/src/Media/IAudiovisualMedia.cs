using OblaRo.Drawing.Animation;

namespace OblaRo.Media;

/// <summary>
/// Audio, video or audio-video media, played through its timeline.
/// </summary>
public interface IAudiovisualMedia
    : IMedia<IAudiovisualParameters, IAudiovisualInfo>
    , ITimeline
    , ICanClone<IAudiovisualMedia>
{
}
