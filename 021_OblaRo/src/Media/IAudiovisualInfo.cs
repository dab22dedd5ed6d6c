using OblaRo.Collections;

namespace OblaRo.Media;

/// <summary>
/// Includes at most one audio stream and at most one video stream. Always includes path.
/// </summary>
public interface IAudiovisualInfo : IMediaInfo
{
    IVideoStreamInfo? VideoStream { get; }
    IAudioStreamInfo? AudioStream { get; }
    bool HasAudio { get; }
    bool HasVideo { get; }
    IReadOnlyArray<IAudiovisualStreamInfo> Streams { get; }
    AudiovisualFileFormat Format { get; }
    string FormatDescription { get; }
    TimeSpan Duration { get; }
    /// <summary>
    /// StartTime need not be zero. OffsetNegativeVideoTimestamps on IAudiovisualEncoder handles
    /// sources whose timestamps start below zero.
    /// </summary>
    TimeSpan StartTime { get; }
    bool IsDurationValid { get; }
    long Bytes { get; }
}
