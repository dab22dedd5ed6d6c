/*
 * Keeps node indexes as a sorted, duplicate-free immutable array that only Create builds, so
 * Contains, equality and hashing can rely on that order. The default value holds a default array,
 * which Indexes reports as empty, so default and Empty behave the same. ToString writes the
 * comma-separated form that TryParse reads back.
 */
using System.Collections.Immutable;

namespace OblaRo.Graphics;

/// <summary>
/// Normalized immutable node-index set used by scoped appearance overrides.
/// Values are sorted, distinct, and never negative.
/// </summary>
public readonly struct ModelNodeSet : IEquatable<ModelNodeSet>
{
    public static readonly ModelNodeSet Empty = default;

    private readonly ImmutableArray<int> _indexes;

    private ModelNodeSet(ImmutableArray<int> sortedDistinct) => _indexes = sortedDistinct;

    public static ModelNodeSet Create(IEnumerable<int> indexes)
    {
        // Negatives are dropped before Distinct and Order; for example 3, -1, 3, 0 becomes 0, 3.
        var normalized = indexes.Where(static i => i >= 0).Distinct().Order().ToImmutableArray();
        return normalized.IsEmpty ? Empty : new ModelNodeSet(normalized);
    }

    public ImmutableArray<int> Indexes => _indexes.IsDefault ? [] : _indexes;
    public int Count => Indexes.Length;
    public bool IsEmpty => Indexes.IsEmpty;

    /// <summary>
    /// BinarySearch is correct only because Create keeps the array sorted.
    /// </summary>
    public bool Contains(int index) => !Indexes.IsEmpty && ImmutableArray.BinarySearch(Indexes, index) >= 0;

    public ModelNodeSet With(IEnumerable<int> indexes) => Create(Indexes.Concat(indexes));

    public ModelNodeSet Without(IEnumerable<int> indexes)
    {
        // An ISet argument is used directly for lookups; any other sequence is copied into a
        // HashSet once.
        var remove = indexes as ISet<int> ?? indexes.ToHashSet();
        return Create(Indexes.Where(i => !remove.Contains(i)));
    }

    /// <summary>
    /// Both sides are normalized, so comparing the sequences in order amounts to set equality.
    /// </summary>
    public bool Equals(ModelNodeSet other) => Indexes.SequenceEqual(other.Indexes);
    public override bool Equals(object? obj) => obj is ModelNodeSet other && Equals(other);

    public override int GetHashCode()
    {
        var hash = new HashCode();
        foreach (int value in Indexes) hash.Add(value);
        return hash.ToHashCode();
    }

    public static bool operator ==(ModelNodeSet left, ModelNodeSet right) => left.Equals(right);
    public static bool operator !=(ModelNodeSet left, ModelNodeSet right) => !left.Equals(right);
    public override string ToString() => string.Join(",", Indexes);

    public static bool TryParse(string? value, out ModelNodeSet result)
    {
        result = Empty;
        if (string.IsNullOrWhiteSpace(value)) return true;
        var parsed = new List<int>();
        // Empty pieces are skipped and a single non-integer piece fails the whole parse; negatives
        // parse but Create drops them, so "2, -5, 2" yields 2.
        foreach (string part in value.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries))
        {
            if (!int.TryParse(part, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out int index)) return false;
            parsed.Add(index);
        }
        result = Create(parsed);
        return true;
    }
}
