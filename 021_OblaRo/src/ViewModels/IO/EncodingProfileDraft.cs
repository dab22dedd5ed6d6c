/*
 * Turns an encoding profile into editable fields, showing bit rates in kbps, and builds a new
 * profile back from them. The constructor copies each value and divides bit rates by 1000.
 * TryBuild checks the fields in a fixed order: name, audio codec against video codec, file
 * extension against both codecs, video size and rate, then the audio numbers. It multiplies the
 * rates back, and the built profile's own TryValidate has the last word. AudioCodecsFor and
 * FileExtensionsFor decide which combinations pass, and the static lists hold the values offered
 * for picking.
 */
using OblaRo.Collections;
using OblaRo.Media.Timelines;
using OblaRo.Spatial;

namespace OblaRo.ViewModels.IO;

/// <summary>One editable row in <see cref="ExportSettingsEditorViewModel"/>. Wraps an encoding-table row with the combo choices and the stored-as-number-but-shown-as-Hz / Kbps fields.</summary>
public sealed partial class EncodingProfileDraft : ObservableObject
{
    public EncodingProfileDraft( EncodingProfile profile )
    {
        // Kept as passed in; TryBuild never reads it, so edits to the draft leave it untouched.
        Original = profile;
        _name = profile.Name;
        VideoCodec = profile.VideoCodec;
        Width = profile.Resolution.Width;
        Height = profile.Resolution.Height;
        FrameRate = profile.FrameRate;
        // Integer division drops the remainder, so 128_500 bits per second shows as 128 kbps and
        // rebuilds as 128_000.
        VideoKbps = profile.VideoBitsPerSecond is { } bits ? bits / 1_000 : null;
        AudioCodec = profile.AudioCodec;
        // Same truncation as the video rate; a null VideoBitsPerSecond stays null instead.
        AudioKbps = profile.AudioBitsPerSecond / 1_000;
        SampleRate = profile.AudioSamplesPerSecond;
        Channels = profile.AudioChannels;
        FileExtension = profile.FileExtension;
    }

    /// <summary>The row as it came in.</summary>
    public EncodingProfile Original { get; }

    /// <inheritdoc cref="EncodingProfile.Name"/>
    public string Name
    {
        get => _name;
        // Null is stored as an empty string, so Name is never null and TryBuild rejects it as
        // blank.
        set => this.SetProperty( ref _name, value ?? string.Empty );
    }
    string _name = string.Empty;

    /// <summary>
    /// Anything that formats the draft as text shows its name.
    /// </summary>
    public override string ToString( ) => Name;

    /// <summary>Null is audio-only.</summary>
    public OblaRo.Media.VideoCodec? VideoCodec { get; set; }
    public bool HasVideo => VideoCodec is not null;
    public int? Width { get; set; }
    public int? Height { get; set; }
    /// <summary>
    /// A zero rate is allowed here; TryBuild replaces it with the NTSC rate.
    /// </summary>
    public FractionI FrameRate { get; set; }
    public int? VideoKbps { get; set; }

    public OblaRo.Media.AudioCodec AudioCodec { get; set; }
    public int? AudioKbps { get; set; }
    public int? SampleRate { get; set; }
    public int? Channels { get; set; }
    public string FileExtension { get; set; }

    /// <summary>Assembles an <see cref="EncodingProfile"/>, or reports why the rows as they stand won't make one.</summary>
    public bool TryBuild( out EncodingProfile profile, out string error )
    {
        // The out value must be assigned on every path, so it starts null and only a full success
        // replaces it.
        profile = null;

        if ( string.IsNullOrWhiteSpace( Name ) ) { error = "Give the profile a name."; return false; }

        // For example, WMV with AAC fails because AudioCodecsFor(WMV) holds only WMA, giving "AAC
        // audio cannot go with Windows Media Video."
        if ( !AudioCodecsFor( VideoCodec ).Contains( AudioCodec ) ) { error = AudioCodecName( AudioCodec ) + " audio cannot go with " + VideoCodecName( VideoCodec ) + "."; return false; }

        // Case is ignored here, so ".MP4" passes for H.264; the built profile stores the
        // lowercased form.
        if ( !FileExtensionsFor( VideoCodec, AudioCodec ).Contains( FileExtension, StringComparer.OrdinalIgnoreCase ) )
        {
            error = $"The {FileExtension} container cannot hold {VideoCodecName( VideoCodec )} with {AudioCodecName( AudioCodec )}.";
            return false;
        }

        // Audio-only drafts skip the size and video rate checks, so blank or stale values in those
        // fields don't matter.
        if ( HasVideo )
        {
            // The `is not > 0` pattern catches null, zero and negative values in one test.
            if ( Width is not > 0 || Height is not > 0 ) { error = "Enter a width and height in pixels."; return false; }
            // Width and height are already known positive here; 854 × 480 passes, while 1281 × 720
            // fails on the width.
            if ( ( Width % 2 != 0 ) || ( Height % 2 != 0 ) ) { error = "The width and height must be even numbers."; return false; }
            if ( VideoKbps is not > 0 ) { error = "Enter a video bit rate in kbps."; return false; }
        }

        // The audio checks run for every draft, with or without video.
        if ( AudioKbps is not > 0 ) { error = "Enter an audio bit rate in kbps."; return false; }
        if ( SampleRate is not > 0 ) { error = "Choose an audio sample rate."; return false; }
        if ( Channels is not > 0 ) { error = "Choose the number of audio channels."; return false; }

        // Values are converted back: 192 kbps becomes 192_000, the name is trimmed and the
        // extension is lowercased. An audio-only profile gets AudioOnlyCanvas and a null video
        // rate.
        var built = new EncodingProfile
            {
                Name          = Name.Trim(),
                Resolution    = HasVideo ? new SizeI( Width.Value, Height.Value ) : EncodingProfile.AudioOnlyCanvas,
                FrameRate     = FrameRate.IsZero ? OblaRo.Media.FrameRates.Ntsc : FrameRate,
                VideoCodec    = VideoCodec,
                VideoBitsPerSecond = HasVideo ? VideoKbps.Value * 1_000 : (int?)null,
                AudioCodec    = AudioCodec,
                AudioBitsPerSecond = AudioKbps.Value * 1_000,
                AudioSamplesPerSecond = SampleRate.Value,
                AudioChannels = Channels.Value,
                FileExtension = FileExtension.ToLowerInvariant()
            };

        // The assembled profile can still be refused by its own rules; that error is passed out
        // and profile stays null.
        if ( !built.TryValidate( out error ) ) { return false; }

        profile = built;
        // A null error on success lets callers treat a non-null error as failure.
        error   = null;
        return true;
    }

    /// <summary>The name a video codec is shown under; null reads as audio only.</summary>
    public static string VideoCodecName( OblaRo.Media.VideoCodec? codec ) => codec switch
    {
        null                          => "Audio only",
        OblaRo.Media.VideoCodec.H264   => "H.264 / AVC",
        OblaRo.Media.VideoCodec.H265   => "H.265 / HEVC",
        OblaRo.Media.VideoCodec.MP1    => "MPEG-1",
        OblaRo.Media.VideoCodec.WMV    => "Windows Media Video",
        _                             => codec.ToString()
    };

    /// <summary>The name an audio codec is shown under.</summary>
    public static string AudioCodecName( OblaRo.Media.AudioCodec codec ) => codec switch
    {
        OblaRo.Media.AudioCodec.AAC    => "AAC",
        OblaRo.Media.AudioCodec.MP3    => "MP3",
        OblaRo.Media.AudioCodec.MP2    => "MPEG-1 Layer II",
        OblaRo.Media.AudioCodec.WMA    => "Windows Media Audio",
        OblaRo.Media.AudioCodec.PCM16  => "PCM 16-bit",
        _                             => codec.ToString()
    };

    /// <summary>The audio codecs a container holding the given video codec can carry; every named one when there is no video.</summary>
    public static IReadOnlyArray<OblaRo.Media.AudioCodec> AudioCodecsFor( OblaRo.Media.VideoCodec? video )
    {
        // A video codec not named here yields an empty list, so TryBuild rejects every audio codec
        // with it.
        OblaRo.Media.AudioCodec[] codecs = video switch
        {
            OblaRo.Media.VideoCodec.H264 or OblaRo.Media.VideoCodec.H265 => [ OblaRo.Media.AudioCodec.AAC, OblaRo.Media.AudioCodec.MP3 ],
            OblaRo.Media.VideoCodec.MP1                                 => [ OblaRo.Media.AudioCodec.MP2 ],
            OblaRo.Media.VideoCodec.WMV                                 => [ OblaRo.Media.AudioCodec.WMA ],
            null => [ OblaRo.Media.AudioCodec.AAC, OblaRo.Media.AudioCodec.MP3, OblaRo.Media.AudioCodec.MP2, OblaRo.Media.AudioCodec.WMA, OblaRo.Media.AudioCodec.PCM16 ],
            _ => []
        };
        return ReadOnlyArray.AsReadOnlyArray<OblaRo.Media.AudioCodec>( codecs );
    }

    /// <summary>The file extensions whose container can hold the given codecs; the audio codec decides only when there is no video.</summary>
    public static IReadOnlyArray<string> FileExtensionsFor( OblaRo.Media.VideoCodec? video, OblaRo.Media.AudioCodec audio )
    {
        // Video decides the container when present; with no video the audio codec picks it, and an
        // unnamed one yields no extensions.
        string[] extensions = video switch
        {
            OblaRo.Media.VideoCodec.H264 or OblaRo.Media.VideoCodec.H265 => [ ".mp4", ".mov" ],
            OblaRo.Media.VideoCodec.MP1                                 => [ ".mpg", ".mpeg" ],
            OblaRo.Media.VideoCodec.WMV                                 => [ ".wmv", ".asf" ],
            null => audio switch
            {
                OblaRo.Media.AudioCodec.AAC   => [ ".m4a", ".aac" ],
                OblaRo.Media.AudioCodec.MP3   => [ ".mp3" ],
                OblaRo.Media.AudioCodec.MP2   => [ ".mp2", ".mpa" ],
                OblaRo.Media.AudioCodec.WMA   => [ ".wma" ],
                OblaRo.Media.AudioCodec.PCM16 => [ ".wav" ],
                _                            => []
            },
            _ => []
        };
        return ReadOnlyArray.AsReadOnlyArray<string>( extensions );
    }

    /// <summary>Returns <paramref name="source"/>, or the first "source (n)" from 2 up that none of <paramref name="taken"/> already uses, ignoring case.</summary>
    public static string UniqueName( string source, IEnumerable<string> taken )
    {
        // Taken names are compared ignoring case, and repeats in them are harmless.
        var names = new HashSet<string>( taken, StringComparer.OrdinalIgnoreCase );
        if ( !names.Contains( source ) ) { return source; }

        // With taken {"Web", "web (2)"}, source "Web" is in use, "Web (2)" matches "web (2)"
        // ignoring case, and "Web (3)" is returned. The loop ends because the set is finite.
        for ( var number = 2; ; number++ )
        {
            var candidate = $"{source} ({number})";
            if ( !names.Contains( candidate ) ) { return candidate; }
        }
    }

    /// <summary>
    /// The leading null stands for audio only and shows as "Audio only" through VideoCodecName.
    /// </summary>
    public static IReadOnlyArray<OblaRo.Media.VideoCodec?> VideoCodecs { get; } = ReadOnlyArray.AsReadOnlyArray<OblaRo.Media.VideoCodec?>( [ null, OblaRo.Media.VideoCodec.H264, OblaRo.Media.VideoCodec.H265, OblaRo.Media.VideoCodec.MP1, OblaRo.Media.VideoCodec.WMV ] );
    /// <summary>
    /// Each rate is kept as a fraction, so 59.94 is exactly 60000/1001 rather than a rounded
    /// decimal.
    /// </summary>
    public static IReadOnlyArray<( string Name, FractionI Rate )> FrameRateChoices { get; } = ReadOnlyArray.AsReadOnlyArray<(string, FractionI)> ( [ ( "29.97 (NTSC)", OblaRo.Media.FrameRates.Ntsc ), ( "25 (PAL)", OblaRo.Media.FrameRates.Pal ), ( "24", OblaRo.Media.FrameRates.Film ), ( "23.976", OblaRo.Media.FrameRates.NtscFilm ), ( "30", new FractionI( 30, 1 ) ), ( "50", new FractionI( 50, 1 ) ), ( "59.94", new FractionI( 60_000, 1_001 ) ), ( "60", new FractionI( 60, 1 ) ) ] );
    public static IReadOnlyArray<( string Name, SizeI Size )> ResolutionChoices { get; } = ReadOnlyArray.AsReadOnlyArray<(string, SizeI)> ( [ ( "2160p (3840 × 2160)", new SizeI( 3840, 2160 ) ), ( "1080p (1920 × 1080)", new SizeI( 1920, 1080 ) ), ( "720p (1280 × 720)", new SizeI( 1280, 720 ) ), ( "480p (854 × 480)", new SizeI( 854, 480 ) ), ( "360p (640 × 360)", new SizeI( 640, 360 ) ) ] );
    /// <summary>
    /// Values are in Hz and go straight into SampleRate without conversion.
    /// </summary>
    public static IReadOnlyArray<int> SampleRateChoices { get; } = ReadOnlyArray.AsReadOnlyArray<int>( [ 48_000, 44_100, 32_000, 22_050, 16_000 ] );
    /// <summary>
    /// Only 1 and 2 channels are offered.
    /// </summary>
    public static IReadOnlyArray<int> ChannelChoices { get; } = ReadOnlyArray.AsReadOnlyArray<int>( [ 1, 2 ] );
}
