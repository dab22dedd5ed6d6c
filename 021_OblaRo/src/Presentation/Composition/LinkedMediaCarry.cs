using System.Collections.Immutable;
using OblaRo.Models;

namespace OblaRo.Presentation.Composition;

/// <summary>
/// A child media carried into a linked show, with its playback state and
/// the shared annotations this screen replaces (<see cref="Replaced"/>).
/// </summary>
public sealed record LinkedMediaCarry(
    IChildMediaRecord Record,
    bool IsSplitScreen,
    bool IsVideoHidden = false,
    bool IsTextHidden = false,
    TimeSpan PlayedFor = default,
    bool IsPlaying = false)
{
    /// <summary>
    /// The shared annotations this carry shows instead of the defaults.
    /// </summary>
    public ReplacedLinkedParts Replaced { get; init; } = ReplacedLinkedParts.None;

    /// <summary>
    /// The parts of one carry entry's record: each shared annotation when
    /// there is more than one, otherwise the record itself — which also
    /// covers a shared group with no child media in it, so compositing
    /// always has a part to address.
    /// </summary>
    public static IReadOnlyList<IChildMediaRecord> SetParts(IChildMediaRecord record)
    {
        // One shared annotation or a plain record yields the record itself as the only part.
        IReadOnlyList<IChildMediaRecord> parts = record is IAnnotationRecord { SharedAnnotations: { Count: > 1 } shared }
            ? [.. shared.OfType<IChildMediaRecord>()]
            : [record];
        // Shared annotations with no child media give an empty list, so fall back to the record
        // and always return at least one part.
        return parts.Count != 0 ? parts : [record];
    }

    /// <summary>
    /// The records this screen's composition carries, with replaced parts
    /// swapped in.
    /// </summary>
    public IReadOnlyList<IChildMediaRecord> Parts => Replaced.ApplyTo(SetParts(Record));

    /// <summary>
    /// A copy of this carry with the part at <paramref name="index"/>
    /// replaced by <paramref name="part"/>.
    /// </summary>
    public LinkedMediaCarry WithPart(int index, IChildMediaRecord part)
        => this with { Replaced = Replaced.With(index, part) };

    /// <summary>
    /// The carry itself, a carry for a bare child media record with nothing
    /// beside it, or <c>null</c> for anything else.
    /// </summary>
    public static LinkedMediaCarry From(object? carry) => carry switch
    {
        LinkedMediaCarry linked => linked,
        IChildMediaRecord record => new(record, IsSplitScreen: false),
        _ => null!,
    };
}

/// <summary>
/// Which shared annotations a screen's composition carries instead of the
/// default. Immutable, so it can be shared between carries.
/// </summary>
public sealed class ReplacedLinkedParts : IEquatable<ReplacedLinkedParts>
{
    /// <summary>
    /// Shared empty instance; With always returns a new object, so it is never altered.
    /// </summary>
    public static ReplacedLinkedParts None { get; } = new(ImmutableSortedDictionary<int, IChildMediaRecord>.Empty);

    /// <summary>
    /// Sorted by index so Equals can zip two maps pairwise and compare entries in matching order.
    /// </summary>
    private readonly ImmutableSortedDictionary<int, IChildMediaRecord> _parts;

    private ReplacedLinkedParts(ImmutableSortedDictionary<int, IChildMediaRecord> parts) => _parts = parts;

    public bool IsEmpty => _parts.IsEmpty;

    /// <summary>
    /// The replaced parts keyed by their index in the carry's parts.
    /// </summary>
    public IEnumerable<KeyValuePair<int, IChildMediaRecord>> Entries => _parts;

    /// <summary>
    /// A copy showing <paramref name="part"/> at <paramref name="index"/>.
    /// </summary>
    public ReplacedLinkedParts With(int index, IChildMediaRecord part)
        => new(_parts.SetItem(index, part));

    /// <summary>
    /// Swaps each replaced part into the positional list a carry wrote,
    /// ignoring indexes outside it.
    /// </summary>
    public IReadOnlyList<IChildMediaRecord> ApplyTo(IReadOnlyList<IChildMediaRecord> parts)
    {
        // Returns the input list itself when nothing is replaced, avoiding a copy.
        if (_parts.IsEmpty)
            return parts;
        // Copied so the caller's list is left untouched.
        List<IChildMediaRecord> shown = [.. parts];
        foreach ((int index, IChildMediaRecord part) in _parts)
            if (index >= 0 && index < shown.Count)
                shown[index] = part;
        return shown;
    }

    /// <summary>
    /// Records compare by IsEquivalent, not reference, and keys must match at each sorted position.
    /// </summary>
    public bool Equals(ReplacedLinkedParts? other)
        => other is not null
          && _parts.Count == other._parts.Count
          && _parts.Zip(other._parts).All(p => p.First.Key == p.Second.Key && p.First.Value.IsEquivalent(p.Second.Value));

    public override bool Equals(object? obj) => Equals(obj as ReplacedLinkedParts);

    /// <summary>
    /// Hashes only index and DatabaseId, so records equal under IsEquivalent must share a
    /// DatabaseId to keep hashing consistent with Equals.
    /// </summary>
    public override int GetHashCode()
    {
        HashCode hash = new();
        foreach ((int index, IChildMediaRecord part) in _parts)
        {
            hash.Add(index);
            hash.Add(part.DatabaseId);
        }
        return hash.ToHashCode();
    }
}
