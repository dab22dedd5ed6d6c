using OblaRo.Spatial;

namespace OblaRo.Media.Timelines;

/// <summary>
/// A named way to encode an export: picture size and rate, codecs and bit rates, and the file
/// extension of its container. A profile without a video codec encodes sound only.
/// </summary>
public sealed record EncodingProfile
{
    static readonly FractionI Ntsc = new(30_000, 1_001);

    /// <summary>The canvas an audio-only profile's timelines are laid out on.</summary>
    public static SizeI AudioOnlyCanvas { get; } = new(16, 16);

    public static EncodingProfile Default { get; } = new()
    {
        Name = "MP4 1080p",
        Resolution = new SizeI(1920, 1080),
        FrameRate = Ntsc,
        VideoCodec = Media.VideoCodec.H264,
        VideoBitsPerSecond = 8_000_000,
        AudioCodec = Media.AudioCodec.AAC,
        AudioBitsPerSecond = 192_000,
        AudioSamplesPerSecond = 48_000,
        AudioChannels = 2,
        FileExtension = ".mp4",
    };

    /// <summary>The profiles the application starts with, the default first.</summary>
    public static IReadOnlyList<EncodingProfile> BuiltIn { get; } =
    [
        Default,
        Default with { Name = "MP4 720p", Resolution = new SizeI(1280, 720), VideoBitsPerSecond = 5_000_000 },
        Default with
        {
            Name = "WMV 720p", Resolution = new SizeI(1280, 720), VideoCodec = Media.VideoCodec.WMV,
            VideoBitsPerSecond = 4_000_000, AudioCodec = Media.AudioCodec.WMA, AudioBitsPerSecond = 128_000,
            AudioSamplesPerSecond = 44_100, FileExtension = ".wmv",
        },
        AudioOnly("MP3 audio", Media.AudioCodec.MP3, 192_000, 44_100, 2, ".mp3"),
    ];

    /// <summary>A profile that encodes sound only.</summary>
    public static EncodingProfile AudioOnly(string name, AudioCodec audioCodec, int audioBitsPerSecond,
        int audioSamplesPerSecond, int audioChannels, string fileExtension) => new()
    {
        Name = name,
        Resolution = AudioOnlyCanvas,
        FrameRate = Ntsc,
        AudioCodec = audioCodec,
        AudioBitsPerSecond = audioBitsPerSecond,
        AudioSamplesPerSecond = audioSamplesPerSecond,
        AudioChannels = audioChannels,
        FileExtension = fileExtension,
    };

    /// <summary>
    /// Snaps a measured frame rate to the standard rate within half a percent of it; false when
    /// none is that close.
    /// </summary>
    public static bool TrySnapFrameRate(double framesPerSecond, ref FractionI snapped)
    {
        FractionI[] standard =
            [new(24_000, 1_001), new(24, 1), new(25, 1), Ntsc, new(30, 1), new(50, 1), new(60_000, 1_001), new(60, 1)];
        foreach (var rate in standard)
        {
            double exact = (double)rate.Numerator / rate.Denominator;
            if (Math.Abs(framesPerSecond - exact) <= exact * 0.005)
            {
                snapped = rate;
                return true;
            }
        }

        return false;
    }

    public string Name { get; init; } = string.Empty;

    /// <summary>The picture size, in pixels.</summary>
    public SizeI Resolution { get; init; }

    public FractionI FrameRate { get; init; } = Ntsc;

    /// <summary>Null encodes no picture.</summary>
    public VideoCodec? VideoCodec { get; init; }

    public int? VideoBitsPerSecond { get; init; }

    public AudioCodec AudioCodec { get; init; }

    public int AudioBitsPerSecond { get; init; }

    public int AudioSamplesPerSecond { get; init; }

    public int AudioChannels { get; init; }

    /// <summary>The container's extension, with its dot (".mp4").</summary>
    public string FileExtension { get; init; } = string.Empty;

    public bool HasVideo => VideoCodec is not null;

    /// <summary>
    /// Whether the profile can encode; otherwise <paramref name="error"/> says what is wrong.
    /// </summary>
    public bool TryValidate(out string? error)
    {
        error =
            string.IsNullOrWhiteSpace(Name) ? "The profile needs a name."
            : FileExtension is not { Length: > 1 } || FileExtension[0] != '.' ? "The file extension must start with a dot, as in \".mp4\"."
            : FrameRate.Numerator <= 0 || FrameRate.Denominator <= 0 ? "The frame rate must be positive."
            : HasVideo && (Resolution.Width <= 0 || Resolution.Height <= 0) ? "The width and height must be positive."
            : HasVideo && (Resolution.Width % 2 != 0 || Resolution.Height % 2 != 0) ? "The width and height must be even numbers."
            : HasVideo && VideoBitsPerSecond is not > 0 ? "The video bit rate must be positive."
            : AudioBitsPerSecond <= 0 ? "The audio bit rate must be positive."
            : AudioSamplesPerSecond <= 0 ? "The audio sample rate must be positive."
            : AudioChannels <= 0 ? "The profile needs at least one audio channel."
            : null;
        return error is null;
    }

    public override string ToString() => Name;
}
