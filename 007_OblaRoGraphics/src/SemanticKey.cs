#nullable enable
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using OblaRo.Graphics.Media;

namespace OblaRo.Graphics;

/// <summary>
/// Readonly struct wrapping a semantic key string with convenient parsing and composition methods.
/// </summary>
/// <remarks>
/// Carries the optional <see cref="MediaDescriptor"/> instance datum parsed once at
/// construction, making instance extraction an O(1) field read rather than a
/// per-call regex match.
/// </remarks>
public readonly record struct SemanticKey : IEquatable<SemanticKey>
{
    /// <summary>
    /// This is parsed once in the constructor. It stays null for default(SemanticKey), which never
    /// runs the constructor, so Value and Head are null in that case too.
    /// </summary>
    private readonly MediaDescriptor? _descriptor;

    /// <summary>Creates a semantic key from a raw string value.</summary>
    private SemanticKey(string value)
    {
        Head = EmptyHead;
        Value = string.Empty;

        // The check runs before trimming, so the trimmed Value is never empty; "  a:::b " becomes
        // "a:::b".
        if (string.IsNullOrWhiteSpace(value))
        {
            throw new ArgumentException("Semantic key cannot be null or whitespace.", nameof(value));
        }

        // Only the whole key is trimmed here, so inner segments keep their spaces: "a ::: b" has
        // segments "a " and " b".
        Value = NormalizeSemanticKeyValue(value);

        var firstDelimiterIndex = Value.IndexOf(Delimiter);
        // Head is the text before the first delimiter, or the whole value when there is none:
        // "a:::b:::c" gives Head "a".
        Head = firstDelimiterIndex >= 0 ? Value.Substring(0, firstDelimiterIndex) : Value;

        // Extract the trailing (last) segment and attempt to parse it as a media
        // descriptor. Done once here so every subsequent accessor is an O(1) field read.
        var lastDelimiterIndex = Value.LastIndexOf(Delimiter, StringComparison.Ordinal);
        // "a:::b:::c" gives "c". A key without a delimiter is tried whole, so a single-segment key
        // can still carry a descriptor.
        var trailingSegment = lastDelimiterIndex >= 0
            ? Value.Substring(lastDelimiterIndex + Delimiter.Length)
            : Value;

        // A failed parse leaves the descriptor null instead of throwing, so any non-blank string
        // is still a valid key.
        _descriptor = MediaDescriptor.TryParse(trailingSegment, out var parsed)
            ? parsed
            : null;
    }

    /// <summary>
    /// The fully-parsed media descriptor datum embedded in the trailing segment of
    /// this key, or <see langword="null"/> when the trailing segment is not a
    /// recognized descriptor form (e.g. content, layout, or host anchor keys).
    /// </summary>
    public MediaDescriptor? Descriptor => _descriptor;

    /// <summary>
    /// <see langword="true"/> when this key's trailing segment is a recognized
    /// <see cref="MediaDescriptor"/>; <see langword="false"/> otherwise.
    /// </summary>
    public bool HasMediaDescriptor => _descriptor is not null;

    /// <summary>
    /// Human-readable separator between semantic key parts.
    /// </summary>
    public const string Delimiter = ":::";

    /// <summary>
    /// Head segment used by <see cref="Empty"/>.
    /// </summary>
    public static readonly string EmptyHead = "empty";

    /// <summary>
    /// Gets an empty semantic key instance.
    /// </summary>
    public static SemanticKey Empty { get; } = new(EmptyHead);

    /// <summary>Gets the first segment of the key value, split on the delimiter.</summary>
    // ReSharper disable once MemberCanBePrivate.Global
    public string Head { get; }

    /// <summary>Gets the full key value as a string.</summary>
    public string Value { get; }

    /// <inheritdoc />
    public bool Equals(SemanticKey other) =>
        string.Equals(Value, other.Value, StringComparison.Ordinal);

    /// <inheritdoc />
    public override int GetHashCode() => Value?.GetHashCode() ?? 0;

    /// <summary>
    /// Returns the semantic key as a <see cref="ReadOnlySpan{Char}"/> for allocation-free
    /// string search via <see cref="MemoryExtensions.IndexOf(ReadOnlySpan{char}, ReadOnlySpan{char}, StringComparison)"/>
    /// and similar span-based methods.
    /// </summary>
    public ReadOnlySpan<char> AsSpan() => Value.AsSpan();

    /// <summary>
    /// Appends a segment to this semantic key and returns a new instance.
    /// </summary>
    /// <param name="part">Segment to append (must not be null, empty, or whitespace)</param>
    /// <returns>A new <see cref="SemanticKey"/> with the segment appended</returns>
    public SemanticKey Append(string part) =>
        new($"{Value}{Delimiter}{NormalizePart(part)}");

    /// <inheritdoc />
    public override string ToString() => Value;

    /// <summary>
    /// Tries to get the semantic value at the specified index without allocating an array.
    /// First index is <c>0</c>.
    /// </summary>
    /// <param name="index">Zero-based part index</param>
    /// <param name="valueAt">When successful, the part at <paramref name="index"/>; otherwise <c>null</c></param>
    /// <returns>True if the part at the specified index exists</returns>
    public bool TryGetValueAt(int index, [NotNullWhen(true)] out string? valueAt)
    {
        valueAt = null;
        try
        {
            // Index 0 is answered from the cached Head without splitting.
            if (index == 0)
            {
                valueAt = Head;
                return true;
            }

            var segments = GetValueSegments();
            // Negative indexes, and indexes at or past the segment count, return false with
            // valueAt left null.
            if (index > 0 && segments.Count > index)
            {
                valueAt = segments[index];
                return true;
            }

            return false;
        }
        catch (FormatException)
        {
            return false;
        }
    }

    /// <summary>
    /// Returns everything after the first segment, joining the remaining parts back with the delimiter.
    /// </summary>
    public string GetValueWithoutHead() =>
        Head.Length >= Value.Length ? string.Empty : Value.Substring(Head.Length + Delimiter.Length);

    /// <summary>
    /// Returns all values of the semantic key, split at each <see cref="Delimiter"/>.
    /// </summary>
    public IReadOnlyList<string> GetValueSegments() => Value.Split(Delimiter);

    /// <summary>
    /// Creates a semantic key by parsing the provided string.
    /// </summary>
    public static SemanticKey Parse(string value) => new(value);

    /// <summary>
    /// Creates a composite semantic key from a head segment and optional parts.
    /// </summary>
    public static SemanticKey Create(string head, params string[] parts) =>
        new(string.Join(Delimiter, new[] { NormalizePart(head) }.Concat(parts.Select(NormalizePart))));

    /// <summary>
    /// Creates a root semantic key.
    /// </summary>
    public static SemanticKey CreateRoot() => new("root");

    /// <summary>
    /// Trims leading and trailing whitespace from a full key string.
    /// </summary>
    static string NormalizeSemanticKeyValue(string value) => value.Trim();

    /// <summary>
    /// Trims whitespace and rejects parts that are null, empty, whitespace, or contain the delimiter.
    /// </summary>
    static string NormalizePart(string value)
    {
        // Blank input is rejected before trimming, so a part can never become empty.
        if (string.IsNullOrWhiteSpace(value))
        {
            throw new ArgumentException("Semantic key part cannot be null or whitespace.", nameof(value));
        }

        var trimmed = value.Trim();
        // The check runs after trimming so each part adds exactly one segment; otherwise Split
        // would later see more segments than parts were given.
        if (trimmed.Contains(Delimiter))
        {
            throw new ArgumentException($"Semantic key part cannot contain the delimiter '{Delimiter}'.", nameof(value));
        }

        return trimmed;
    }

    /// <summary>Implicit conversion from <see cref="SemanticKey"/> to its underlying string.</summary>
    public static implicit operator string(SemanticKey key) => key.Value;

    /// <summary>Implicit conversion from a string to a <see cref="SemanticKey"/>.</summary>
    public static implicit operator SemanticKey(string value) => new(value);
}
