using OblaRo.Media;

namespace OblaRo.Models;

/// <summary>
/// The kinds of track a video clip, camera or prototype scene item takes its media from, as kept
/// in its SourceType column, which holds the media type of the source.
/// </summary>
public enum MediaSourceType
{
    Sequence = (int)MediaType.Segment,
    AudioTrack = (int)MediaType.AudioTrack,
    PrototypeComponent = (int)MediaType.Prototype,
    VideoTrack = (int)MediaType.Video,
}
