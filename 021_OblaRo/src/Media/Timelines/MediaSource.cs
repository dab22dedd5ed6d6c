using System.Text.Json.Serialization;
using OblaRo.Spatial;

namespace OblaRo.Media.Timelines;

/// <summary>
/// Where a timeline element's picture or sound comes from.
/// </summary>
[JsonPolymorphic]
[JsonDerivedType(typeof(MediaSource.VideoFile), "videoFile")]
[JsonDerivedType(typeof(MediaSource.VideoFrame), "videoFrame")]
[JsonDerivedType(typeof(MediaSource.ImageFile), "imageFile")]
[JsonDerivedType(typeof(MediaSource.ImageSequence), "imageSequence")]
[JsonDerivedType(typeof(MediaSource.PipeVideo), "pipeVideo")]
public abstract record MediaSource
{
    /// <summary>
    /// A span of a media file played at <paramref name="Rate"/>; <paramref name="Lead"/> is output
    /// time skipped at the start of the span.
    /// </summary>
    public sealed record VideoFile(string Path, TimeRange SourceRange, float Rate = 1f, TimeSpan Lead = default) : MediaSource;

    /// <summary>
    /// One frame of a video file, held. With <paramref name="HoldLast"/> it is the last frame
    /// before <paramref name="Position"/>, otherwise the frame at it.
    /// </summary>
    public sealed record VideoFrame(string Path, TimeSpan Position, bool HoldLast = false) : MediaSource
    {
        /// <summary>Whether the frame is taken from just before the position.</summary>
        [JsonIgnore]
        public bool BeforePosition => HoldLast;
    }

    /// <summary>A still image.</summary>
    public sealed record ImageFile(string Path) : MediaSource;

    /// <summary>
    /// Numbered frames at the canvas frame rate, from frame 0: a path pattern with "%04d" where
    /// the frame number goes.
    /// </summary>
    public sealed record ImageSequence(string PathPattern) : MediaSource;

    /// <summary>
    /// Raw BGRA frames of <paramref name="FrameSize"/> streamed by a pipe source, named by its key.
    /// </summary>
    public sealed record PipeVideo(string SourceKey, SizeI FrameSize, TimeSpan Duration) : MediaSource;
}
