/*
 * Describes an audiovisual file and its streams: container format, timing, byte size, and
 * per-stream codec and layout data. AudiovisualInfo holds the full stream list plus a dedicated
 * video stream and audio stream. The stream classes share index and timing through the generic
 * AudiovisualStreamInfo base, which takes the deriving class as its type argument so that CopyTo
 * and Clone are typed to the concrete class. Each CopyTo calls its base first, and each level
 * copies only its own properties. Static Unknown instances supply placeholder values for each
 * class.
 */
using OblaRo.Spatial;

namespace OblaRo.Media;

public class AudiovisualInfo : MediaInfo<AudiovisualInfo>, IAudiovisualInfo
{
    /// <summary>
    /// A shallow copy shares the Streams list and the stream objects with the source. A deep copy
    /// clones the list first, then picks the dedicated video and audio streams out of that cloned
    /// list, so in the copy they are the same instances as the list entries. A stream is cloned on
    /// its own only when the list is null or holds no stream of that kind. Streams must therefore
    /// be assigned before the two stream lines below read destination.Streams.
    /// </summary>
    public override void CopyTo(AudiovisualInfo destination, bool deepCopy = false)
    {
        base.CopyTo(destination, deepCopy);
        destination.StartTime        = StartTime;
        destination.Duration         = Duration;
        destination.IsDurationValid  = IsDurationValid;
        destination.Format           = Format;
        destination.Streams          = deepCopy ? Streams?.SelectClonesToReadOnly() : Streams;
        destination.VideoStream      = deepCopy ? destination.Streams?.FirstOrDefault<IVideoStreamInfo>() ?? (IVideoStreamInfo?)VideoStream?.Clone() : VideoStream;
        destination.AudioStream      = deepCopy ? destination.Streams?.FirstOrDefault<IAudioStreamInfo>() ?? (IAudioStreamInfo?)AudioStream?.Clone() : AudioStream;
    }

    /// <summary>
    /// One shared instance whose Streams list holds the same Unknown stream objects as VideoStream
    /// and AudioStream. Because both are non-null, HasAudio and HasVideo are true for it.
    /// </summary>
    public static IAudiovisualInfo Unknown { get; } = new AudiovisualInfo
    {
        VideoStream = VideoStreamInfo.Unknown,
        AudioStream = AudioStreamInfo.Unknown,
        Streams     = new IAudiovisualStreamInfo[] { VideoStreamInfo.Unknown, AudioStreamInfo.Unknown }.AsReadOnlyArray<IAudiovisualStreamInfo>(),
        Format      = AudiovisualFileFormat.Unknown
    };

    public IVideoStreamInfo? VideoStream { get; set; }
    public IAudioStreamInfo? AudioStream { get; set; }

    public bool HasAudio => AudioStream != null;
    public bool HasVideo => VideoStream != null;

    public IReadOnlyArray<IAudiovisualStreamInfo>? Streams { get; set; }

    public AudiovisualFileFormat Format { get; set; }
    public string? FormatDescription { get; set; }

    public TimeSpan StartTime { get; set; }
    public bool IsDurationValid { get; set; }

    public long Bytes { get; set; }
    /// <summary>
    /// Defaults to Constants.AudiovisualMaxDuration rather than zero until another value is
    /// assigned.
    /// </summary>
    public TimeSpan Duration { get; set; } = Constants.AudiovisualMaxDuration;
}

/// <summary>
/// Audio stream details: codec, bit rate, sample rate and channel count. CopyTo adds these to the
/// index and timing copied by the base.
/// </summary>
public class AudioStreamInfo : AudiovisualStreamInfo<AudioStreamInfo>, IAudioStreamInfo
{
    public override void CopyTo(AudioStreamInfo destination, bool deepCopy = false)
    {
        base.CopyTo(destination, deepCopy);
        destination.Codec           = Codec;
        destination.BitsPerSecond   = BitsPerSecond;
        destination.SamplesPerSecond = SamplesPerSecond;
        destination.Channels        = Channels;
    }

    /// <summary>
    /// Shared placeholder with only Codec set; the numeric properties stay zero.
    /// </summary>
    public static IAudioStreamInfo Unknown { get; } = new AudioStreamInfo { Codec = AudioCodec.Unknown };

    public AudioCodec  Codec { get; set; }
    public string?     CodecDescription { get; set; }
    public int         BitsPerSecond { get; set; }
    public int         SamplesPerSecond { get; set; }
    public int         Channels { get; set; }
}

/// <summary>
/// Video stream details. Resolution and Aspect are rebuilt from Width and Height on every read,
/// while SampleAspect and DisplayAspect are stored separately and may be null.
/// </summary>
public class VideoStreamInfo : AudiovisualStreamInfo<VideoStreamInfo>, IVideoStreamInfo
{
    public override void CopyTo(VideoStreamInfo destination, bool deepCopy = false)
    {
        base.CopyTo(destination, deepCopy);
        destination.Codec                  = Codec;
        destination.Width                  = Width;
        destination.Height                 = Height;
        destination.AverageFramePerSecond  = AverageFramePerSecond;
        destination.BitsPerSecond          = BitsPerSecond;
        destination.RotationDegreesClockwise = RotationDegreesClockwise;
        destination.IsAttachedPicture        = IsAttachedPicture;
    }

    public static IVideoStreamInfo Unknown { get; } = new VideoStreamInfo { Codec = VideoCodec.Unknown };

    public VideoCodec  Codec { get; set; }
    public string?     CodecDescription { get; set; }
    public int         Width { get; set; }
    public int         Height { get; set; }
    public string?     PixelFormat { get; set; }

    public SizeI       Resolution => new (Width, Height);
    public Aspect      Aspect => new (Width, Height);
    public Aspect?     SampleAspect { get; set; }
    public Aspect?     DisplayAspect { get; set; }
    public FractionI   AverageFramePerSecond { get; set; }
    public int         BitsPerSecond { get; set; }

    public float       RotationDegreesClockwise { get; set; }
    public bool        IsAttachedPicture { get; set; }

    /// <summary>
    /// True for rotations near a quarter turn, that is around 90 or 270 degrees. The bounds are
    /// strict, so exactly 45, 135, 225 or 315 count as not rotated. For example, -90 becomes 270
    /// and returns true, while 180 returns false.
    /// </summary>
    public bool        IsOrientationRotated
    {
        get
        {
            var rotation = RotationDegreesClockwise;
            if (rotation < 0)
            {
                rotation += 360; // normalized result should be between 0 and 359, inclusive
            }
            return (rotation > 45 && rotation < 135) || (rotation > 225 && rotation < 315);
        }
    }
}

/// <summary>
/// Common base of the stream classes. TStreamInfo must be the deriving class itself, so the
/// inherited Clone and CopyTo work on the concrete type.
/// </summary>
public class AudiovisualStreamInfo<TStreamInfo> : ConstructibleObject<TStreamInfo>, IAudiovisualStreamInfo
    where TStreamInfo : AudiovisualStreamInfo<TStreamInfo>, new()
{
    public override void CopyTo(TStreamInfo destination, bool deepCopy = false)
    {
        destination.Index               = Index;
        destination.Duration            = Duration;
        destination.StartTime           = StartTime;
    }

    /// <summary>
    /// Exposes cloning through the interface type by delegating to the inherited typed Clone and
    /// casting the result.
    /// </summary>
    IAudiovisualStreamInfo ICanClone<IAudiovisualStreamInfo>.Clone(bool deepCopy)
    {
        return (IAudiovisualStreamInfo)Clone(deepCopy);
    }

    public int         Index { get; set; }
    public TimeSpan    StartTime { get; set; }
    /// <summary>
    /// Defaults to the maximum duration rather than zero, like the file-level Duration.
    /// </summary>
    public TimeSpan    Duration { get; set; } = Constants.AudiovisualMaxDuration;
}
