using Path = OblaRo.Graphics.Geometry.Path;

namespace OblaRo.Presentation.Stamps;

/// <summary>
///     Result of an SVG import attempt for Add/Replace stamp commands. Failure is reported
///     as `Error`; success carries the path plus dropped elements and advisory warnings.
/// </summary>
public sealed class StampImportResult
{
    /// Normalized coordinate bound of stamp paths.
    public const float NormalizedSize = 1000f;

    /// Stored path; `null` when the import failed.
    public Path? Path { get; init; }

    /// Suggested name for a newly-added stamp, or `null` when the caller should use its
    /// own fallback.
    public string? SuggestedName { get; init; }

    /// Number of shapes kept by the import.
    public int ShapesKept { get; init; }

    /// Failure reason when `Succeeded` is `false`; `null` otherwise.
    public string? Error { get; init; }

    /// Elements or attributes removed during import.
    public IReadOnlyList<StampImportDrop> Dropped { get; init; } = [];

    /// Advisory non-fatal warnings.
    public IReadOnlyList<string> Warnings { get; init; } = [];

    /// <summary>
    /// Success is defined only by a path being present, whatever Error or Warnings hold.
    /// </summary>
    public bool Succeeded => Path is not null;

    public static StampImportResult Failed(string error)
    {
        // Only Error is set, so Path stays null and Succeeded is false.
        return new StampImportResult { Error = error };
    }
}

/// <summary>Small structured diagnostic emitted from SVG import.</summary>
public sealed record StampImportDrop(string Element, string Reason);

/// Retained source of a stamp's shape. Built-ins have a `null` source.
public abstract record StampSource
{
    /// Maximum accepted SVG document length (256 KiB).
    public const int MaxSvgLength = 262_144;

    /// Authored SVG markup.
    public sealed record Svg(string Markup) : StampSource;

    /// A stamp rendered from a text request.
    public sealed record Text(TextStampRequest Request) : StampSource;
}

/// <summary>
///     A stamp: its identifier, display name, path, whether it is built in, and the
///     source it was made from, if any.
/// </summary>
public sealed record StampDefinition(
    string Id, string Name, Path Path, bool IsBuiltIn,
    StampSource? Source = null)
{
    /// Prefix for Add/Replace custom stamp identifiers.
    public const string CustomIdPrefix = "custom-";

    /// A path with no data, for a stamp that has no shape of its own.
    public static Path EmptyPath { get; } = new(string.Empty, new Spatial.Extent(0, 0, 1, 1));

    /// New stable custom identifier for Add/Replace stamp asset commands.
    public static string NewCustomId()
    {
        // The "N" format gives 32 hex digits with no hyphens, so every id is the prefix plus 32
        // characters.
        return CustomIdPrefix + Guid.NewGuid().ToString("N");
    }

    /// Create one Add/Replace stamp with a fresh stable custom identifier.
    public static StampDefinition Custom(string name, Path path, string? id = null, StampSource? source = null)
    {
        // Passing an id keeps an existing identifier, as a Replace needs; IsBuiltIn is always
        // false here.
        return new StampDefinition(id ?? NewCustomId(), name, path, false, source);
    }

    /// `true` when the path has any data — an empty path keeps the stamp usable but
    /// draws nothing.
    public bool HasShape => Path.Data.Length > 0;

    /// The SVG source markup when this definition retains one; otherwise the path data.
    public string? SvgText => Source is StampSource.Svg s ? s.Markup : Path.Data;

    /// New custom stamp duplicating this one: the same shape under a fresh identifier, with
    /// its source, or its path data as SVG source when it has none.
    public StampDefinition Duplicate()
    {
        // A built-in has no source, so its path data becomes SVG source; the copy is never built
        // in, and repeated duplicates keep adding " Copy".
        return new StampDefinition(NewCustomId(), Name + " Copy", Path, false, Source
            ?? new StampSource.Svg(Path.Data));
    }
}
