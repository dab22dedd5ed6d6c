/*
 * Helper queries over audiovisual info: whether a file has moving video, which stream of a given
 * kind comes first, the file extension for a container format, and the on-screen video size.
 * TryGetVideoDimensions builds on HasMotionVideo, so attached pictures and very low frame rates
 * yield no dimensions.
 */
using OblaRo.Spatial;

namespace OblaRo.Media;

public static class AudiovisualInfoExtensions
{
    /// <summary>
    /// A frame rate of zero is treated as unknown and passes. Only a known rate below minFps fails;
    /// for example, 0.5 fps against the default of 1.0 returns false.
    /// </summary>
    public static bool HasMotionVideo(this IAudiovisualInfo i, float minFps = 1.0f)
    {
        if (!i.HasVideo)
        {
            return false;
        }
        if (i.VideoStream?.IsAttachedPicture ?? false)
        {
            return false;
        }
        var fps = i.VideoStream?.AverageFramePerSecond.Quotient ?? 0;
        if (fps > 0 && fps < minFps)
        {
            return false;
        }
        return true;
    }

    public static TStreamInfo? FirstOrDefault<TStreamInfo>(this IReadOnlyArray<IAudiovisualStreamInfo> streams)
        where TStreamInfo : IAudiovisualStreamInfo => streams.OfType<TStreamInfo>().FirstOrDefault();

    /// <summary>
    /// Unknown, and any format not listed here, throws ArgumentOutOfRangeException.
    /// </summary>
    public static string ToFileExtension(this AudiovisualFileFormat format)
    {
        return format switch
        {
            AudiovisualFileFormat.Asf => ".asf",
            AudiovisualFileFormat.Gif => ".gif",
            AudiovisualFileFormat.Mpeg1Video => ".mpg",
            AudiovisualFileFormat.Mpeg4Video => ".mp4",
            AudiovisualFileFormat.Mpeg4Audio => ".m4a",
            AudiovisualFileFormat.Mp3 => ".mp3",
            AudiovisualFileFormat.Wav => ".wav",
            AudiovisualFileFormat.Wma => ".wma",
            AudiovisualFileFormat.Wmv => ".wmv",
            _ => throw new ArgumentOutOfRangeException(nameof(format))
        };
    }

    /// <summary>
    /// The height always comes from the stored resolution. When DisplayAspect is set, the size is
    /// built from it via ToSize(height); otherwise the raw Width by Height is used.
    /// </summary>
    public static bool TryGetVideoDimensions(this IAudiovisualInfo info, out Size dimensions)
    {
        dimensions = default;
        if (!info.HasMotionVideo() || info.VideoStream is not { } stream)
        {
            return false;
        }
        var height = stream.Resolution.Height;
        dimensions = stream.DisplayAspect is { } displayAspect ? displayAspect.ToSize(height) : stream.Resolution.ToSize();
        return true;
    }
}
