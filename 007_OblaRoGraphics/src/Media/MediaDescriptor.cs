using System.Diagnostics.CodeAnalysis;
using System.Globalization;

namespace OblaRo.Graphics.Media;

/// <summary>
/// Identifies a media source and how it is shown. Descriptors compare by value and travel inside
/// semantic keys in their text form (<see cref="ToString"/>, <see cref="TryParse"/>).
/// </summary>
/// <remarks>
/// The text form is <c>kind|field|...|path</c>; the path comes last so it may hold any character
/// but the key delimiter.
/// </remarks>
public abstract record MediaDescriptor(string Path) : IComparable<MediaDescriptor>
{
    private const char Separator = '|';

    /// <summary>
    /// Whether the media plays over time (video, audio, clips and animated models).
    /// </summary>
    public bool IsTimeBased() => this is Audiovisual or Clip or Model { IsAnimated: true };

    /// <summary>The rotation the media is shown at; kinds without one are never rotated.</summary>
    public float GetRotationDegrees() => this switch
    {
        Image image => image.RotationDegrees,
        Audiovisual audiovisual => audiovisual.RotationDegrees,
        Clip clip => clip.RotationDegrees,
        _ => 0f,
    };

    /// <summary>The same media shown at another rotation; kinds without one are returned as they are.</summary>
    public MediaDescriptor WithRotation(float degrees) => this switch
    {
        Image image => image with { RotationDegrees = degrees },
        Audiovisual audiovisual => audiovisual with { RotationDegrees = degrees },
        Clip clip => clip with { RotationDegrees = degrees },
        _ => this,
    };

    /// <summary>A still image, or one page of a document.</summary>
    public sealed record Image(string Path, int PageNumber = 1, float RotationDegrees = 0f) : MediaDescriptor(Path)
    {
        public override string ToString() => Format("image", PageNumber.ToString(CultureInfo.InvariantCulture), Number(RotationDegrees), Path);

        public bool IsHeic() => HasExtension(".heic", ".heif");

        public bool IsTiff() => HasExtension(".tif", ".tiff");

        private bool HasExtension(params string[] extensions) =>
            extensions.Contains(System.IO.Path.GetExtension(Path), StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>A whole video or audio file.</summary>
    public sealed record Audiovisual(string Path, float RotationDegrees = 0f) : MediaDescriptor(Path)
    {
        public override string ToString() => Format("av", Number(RotationDegrees), Path);
    }

    /// <summary>A trimmed section of a video or audio file, played at its own rate and volume.</summary>
    public sealed record Clip(string Path, TimeRange TimeRange, float RotationDegrees = 0f) : MediaDescriptor(Path)
    {
        public float Volume { get; init; } = 1f;

        public float PlaybackRate { get; init; } = 1f;

        public override string ToString() => Format("clip",
            TimeRange.IsEmpty ? string.Empty : TimeRange.Begin.Ticks.ToString(CultureInfo.InvariantCulture),
            TimeRange.IsEmpty ? string.Empty : TimeRange.End.Ticks.ToString(CultureInfo.InvariantCulture),
            Number(RotationDegrees), Number(Volume), Number(PlaybackRate), Path);
    }

    /// <summary>A 3-D model; an animated one plays its animation from <see cref="Begin"/>.</summary>
    public sealed record Model(string Path) : MediaDescriptor(Path)
    {
        public bool IsAnimated { get; init; }

        public int? AnimationIndex { get; init; }

        public TimeSpan Begin { get; init; }

        public override string ToString() => Format("model",
            IsAnimated ? "1" : "0",
            AnimationIndex?.ToString(CultureInfo.InvariantCulture) ?? string.Empty,
            Begin.Ticks.ToString(CultureInfo.InvariantCulture), Path);
    }

    /// <summary>A whole PDF document, the source its page images are rasterized from.</summary>
    public sealed record PdfDocument(string Path) : MediaDescriptor(Path)
    {
        public override string ToString() => Format("pdf", Path);
    }

    /// <summary>Orders descriptors by their text form, ordinally; null sorts first.</summary>
    public int CompareTo(MediaDescriptor? other) =>
        other is null ? 1 : string.CompareOrdinal(ToString(), other.ToString());

    /// <summary>
    /// Reads the text form back. Any other text, such as a plain key segment, gives false.
    /// </summary>
    public static bool TryParse(string? text, [NotNullWhen(true)] out MediaDescriptor? descriptor)
    {
        descriptor = null;
        if (string.IsNullOrEmpty(text))
            return false;

        var kindEnd = text.IndexOf(Separator);
        if (kindEnd <= 0)
            return false;

        var fieldCount = text[..kindEnd] switch
        {
            "image" => 2,
            "av" => 1,
            "clip" => 5,
            "model" => 3,
            "pdf" => 0,
            _ => -1,
        };
        if (fieldCount < 0)
            return false;

        // The path is the remainder after the fields, so it keeps any separator it contains.
        var parts = text[(kindEnd + 1)..].Split(Separator, fieldCount + 1);
        if (parts.Length != fieldCount + 1 || parts[^1].Length == 0)
            return false;

        var path = parts[^1];
        var f = parts.AsSpan(0, fieldCount);
        var ok = true;
        descriptor = text[..kindEnd] switch
        {
            "image" => new Image(path, Int(f[0], ref ok), Float(f[1], ref ok)),
            "av" => new Audiovisual(path, Float(f[0], ref ok)),
            "clip" => new Clip(path, Range(f[0], f[1], ref ok), Float(f[2], ref ok))
            {
                Volume = Float(f[3], ref ok),
                PlaybackRate = Float(f[4], ref ok),
            },
            "model" => new Model(path)
            {
                IsAnimated = f[0] == "1",
                AnimationIndex = f[1].Length == 0 ? null : Int(f[1], ref ok),
                Begin = TimeSpan.FromTicks(Long(f[2], ref ok)),
            },
            _ => new PdfDocument(path),
        };
        if (!ok)
            descriptor = null;
        return ok;
    }

    /// <summary>An empty range is written as two empty fields.</summary>
    private static TimeRange Range(string begin, string end, ref bool ok) =>
        begin.Length == 0 && end.Length == 0
            ? TimeRange.Empty
            : new TimeRange(TimeSpan.FromTicks(Long(begin, ref ok)), TimeSpan.FromTicks(Long(end, ref ok)));

    private static string Format(string kind, params string[] fields) =>
        kind + Separator + string.Join(Separator, fields);

    private static string Number(float value) => value.ToString("R", CultureInfo.InvariantCulture);

    private static int Int(string text, ref bool ok)
    {
        ok &= int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var value);
        return value;
    }

    private static long Long(string text, ref bool ok)
    {
        ok &= long.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var value);
        return value;
    }

    private static float Float(string text, ref bool ok)
    {
        ok &= float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var value);
        return value;
    }
}
