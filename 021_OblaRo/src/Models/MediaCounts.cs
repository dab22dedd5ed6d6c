/*
 * Tallies media by type, grouped under the L1 media they belong to. Both levels are exposed as
 * read-only dictionaries and are filled only through TryAdd and Add.
 */
using OblaRo.Collections;
using OblaRo.Comparers;
using OblaRo.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using System.Collections;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Runtime.Intrinsics.X86;
using MediaRecord = OblaRo.Models.IMediaRecord;

namespace OblaRo.Models;

/// <summary>
/// Represents a count of media and their associated <see cref="IL1Media"/>s.
/// </summary>
public class MediaCounts : IReadOnlyDictionary<IL1Media, MediaCount>
{
    /// <summary>
    /// Keys are compared for equivalence, so two equivalent L1 instances share one entry.
    /// </summary>
    private readonly Dictionary<IL1Media, MediaCount> _dict = new(Comparers.EquivalenceComparer<IRecord>.Default);

    public bool TryAdd(IL1Media l1)
    {
        if (_dict.ContainsKey(l1)) return false;

        // A new entry starts at 1 for the L1's own media type, which counts the L1 itself.
        var mediaCount = new MediaCount();
        mediaCount.Add(l1.MediaType, 1);
        _dict.Add(l1, mediaCount);
        return true;
    }

    public void Add(IL1Media l1, MediaType mediaType, int count = 1)
    {
        // For a new L1 of type A, Add(l1, B, 2) yields A = 1 and B = 2. Adding again with the same
        // arguments gives B = 4, and A stays at 1.
        TryAdd(l1);
        _dict[l1].Add(mediaType, count);
    }

    /// <summary>
    /// The result is summed across every L1 entry and is 0 when there are none.
    /// </summary>
    public int GetCount(MediaType type)
    {
        var sum = 0;

        foreach (var kvp in _dict)
            sum += kvp.Value[type];

        return sum;
    }

    public bool ContainsKey(IL1Media key) => _dict.ContainsKey(key);
    public IEnumerator<KeyValuePair<IL1Media, MediaCount>> GetEnumerator() => _dict.GetEnumerator();
    public bool TryGetValue(IL1Media key, [MaybeNullWhen(false)] out MediaCount value) => _dict.TryGetValue(key, out value);
    IEnumerator IEnumerable.GetEnumerator() => _dict.GetEnumerator();
    public MediaCount this[IL1Media key] => _dict[key];
    public IEnumerable<IL1Media> Keys => _dict.Keys;
    public IEnumerable<MediaCount> Values => _dict.Values;
    public int Count => _dict.Count;
}

/// <summary>
/// Represents the count of media per media type.
/// </summary>
public class MediaCount : IReadOnlyDictionary<MediaType, int>
{
    private readonly Dictionary<MediaType, int> _dict;

    public MediaCount()
    {
        // Every MediaType value is seeded with 0, so the indexer and Add's += work for any defined
        // type.
        _dict = [];

        foreach (MediaType mediaType in Enum.GetValues(typeof(MediaType)))
            _dict[mediaType] = 0;
    }

    public void Add(MediaType mediaType, int count = 1) => _dict[mediaType] += count;
    public bool ContainsKey(MediaType key) => _dict.ContainsKey(key);
    public IEnumerator<KeyValuePair<MediaType, int>> GetEnumerator() => _dict.GetEnumerator();
    public bool TryGetValue(MediaType key, [MaybeNullWhen(false)] out int value) => _dict.TryGetValue(key, out value);
    IEnumerator IEnumerable.GetEnumerator() => _dict.GetEnumerator();
    public int this[MediaType key] => _dict[key];
    public IEnumerable<MediaType> Keys => _dict.Keys;
    public IEnumerable<int> Values => _dict.Values;
    public int Count => _dict.Count;
}
