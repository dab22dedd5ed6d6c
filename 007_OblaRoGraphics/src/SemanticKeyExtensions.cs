#nullable enable
using System;
using System.Diagnostics.CodeAnalysis;
using OblaRo.Graphics.Media;

namespace OblaRo.Graphics;

/// <summary>
/// Extension methods for <see cref="SemanticKey"/> providing instance parsing helpers.
/// </summary>
public static class SemanticKeyExtensions
{
    /// <summary>Prefix applied to instance segment values inside composite semantic keys.</summary>
    public const string MediaInstanceMarker = "#";

    /// <summary>
    /// Formats an instance value for embedding as a semantic key segment.
    /// </summary>
    public static string FormatMediaInstanceSegment(string instance) =>
        $"{MediaInstanceMarker}{instance}";

    /// <summary>
    /// Extracts the instance value from a <see cref="SemanticKey"/>, if present.
    /// </summary>
    public static string? GetMediaInstance(this SemanticKey key)
    {
        // A default(SemanticKey) carries a null Value, which must not reach Split.
        if (string.IsNullOrEmpty(key.Value))
        {
            return null;
        }

        var segments = key.GetValueSegments();
        // The instance sits second to last, behind at least a head and ahead of a trailing
        // segment: "img:::#3:::x" yields "3".
        if (segments.Count < 3)
        {
            return null;
        }

        var candidate = segments[segments.Count - 2];
        // A bare marker "#" counts as absent, so a returned instance is never empty.
        if (candidate.Length <= MediaInstanceMarker.Length
            || !candidate.StartsWith(MediaInstanceMarker, StringComparison.Ordinal))
        {
            return null;
        }

        return candidate[MediaInstanceMarker.Length..];
    }

    /// <summary>
    /// Tries to extract the embedded <see cref="MediaDescriptor"/> from a <see cref="SemanticKey"/>.
    /// Returns the cached parse result — no regex executes per call.
    /// </summary>
    public static bool TryGetMediaDescriptor(this SemanticKey key, [NotNullWhen(true)] out MediaDescriptor? media)
    {
        media = key.Descriptor;
        return media is not null;
    }

    /// <summary>
    /// Extracts the embedded <see cref="MediaDescriptor"/> from a <see cref="SemanticKey"/>. Throws if none found.
    /// </summary>
    public static MediaDescriptor GetMediaDescriptor(this SemanticKey key)
    {
        return key.Descriptor ?? throw new FormatException("No media descriptor found.");
    }
}
