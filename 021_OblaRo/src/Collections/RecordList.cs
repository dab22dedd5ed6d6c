/*
 * Stores records in an observable list indexed by RecordKey and answers primary-key lookups,
 * filter searches and media searches. Filter searches go through FindInternal, which reads from
 * the index when the filter reduces to primary keys and otherwise scans the list, narrowing by
 * type when asked. Media searches are forwarded to a MediaFinder that is built lazily on first
 * use. That finder's four sources are this list's own Select calls, one per media interface.
 * Select holds SyncRoot only while filtering, then copies the matches into a new RecordList and
 * returns its read-only view as a completed task.
 */
using System.Collections;
using System.Linq;
using OblaRo.Comparers;
using OblaRo.Data;
using OblaRo.Extensions;
using OblaRo.Models;

namespace OblaRo.Collections;

/// <summary>
/// Represents a strongly typed list of <see cref="IRecord"/> objects.
/// </summary>
/// <typeparam name="TRecord">
/// The type of elements in the list.
/// </typeparam>
public class RecordList<TRecord> : ObservableList<TRecord>, IRecordList<TRecord>, IRecordList, IReadOnlyRecordList<TRecord>
    where TRecord : class, IRecord
{
    /// <summary>
    /// Built only when a media search first runs; its delegates call back into Select on this same
    /// instance.
    /// </summary>
    private readonly Lazy<MediaFinder> _finder;

    /// <summary>
    /// Initializes an instance of the <see cref="RecordList{TRecord}"/> class.
    /// </summary>
    public RecordList() : base(RecordEqualityComparer<TRecord>.Default, l => new RecordIndex<TRecord>(l))
    {
        // Each argument is the generic Select bound to one media interface, so the finder queries
        // this list once per media type.
        _finder = new Lazy<MediaFinder>(() => new MediaFinder(Select<IL1Media>,
            Select<IL2Media>, Select<IL3Media>, Select<IL4Media>));
    }

    /// <inheritdoc />
    public TRecord? FindByPrimaryKey(int key)
    {
        var ids = ReadOnlyArray.AsReadOnlyArrayOf(key);
        // The single key is wrapped in a one-element array so single and multiple lookups share
        // FindRecords. The result is null when no record has the key.
        return Index.FindRecords<TRecord>(ids).FirstOrDefault();
    }

    /// <inheritdoc />
    public TResult? FindByPrimaryKey<TResult>(int key)
        where TResult : class, IRecord
    {
        var ids = ReadOnlyArray.AsReadOnlyArrayOf(key);
        // FindRecords keeps only TResult instances, so a key held by a record of another type
        // yields null here.
        return Index.FindRecords<TResult>(ids).FirstOrDefault();
    }

    /// <inheritdoc />
    public IReadOnlyList<TRecord> FindByPrimaryKey(IReadOnlyArray<int> keys)
    {
        return Index.FindRecords<TRecord>(keys);
    }

    /// <inheritdoc />
    public IReadOnlyList<TRecord> Find(IRecordFilter filter, bool removeUnmatched = false)
    {
        return FindInternal<TRecord>(filter, removeUnmatched);
    }

    /// <inheritdoc />
    public Task<IReadOnlyArray<IMediaRecord>> Find(string searchTerm, IFindMediaOptions? options = null, CancellationToken token = default)
    {
        return ((IFindMedia)Finder).Find(searchTerm, options, token);
    }

    /// <inheritdoc />
    public Task<IReadOnlyArray<IMediaRecord>> FindByMediaId(IReadOnlyArray<MediaId> mediaIds, IFindMediaOptions? options = null, CancellationToken token = default)
    {
        return ((IFindMedia)Finder).FindByMediaId(mediaIds, options, token);
    }

    /// <inheritdoc />
    public Task<IReadOnlyArray<IMediaRecord>> FindByMediaId(string mediaId, IFindMediaOptions? options = null, CancellationToken token = default)
    {
        return ((IFindMedia)Finder).FindByMediaId(mediaId, options, token);
    }

    /// <inheritdoc />
    public async Task<IReadOnlyArray<IMediaRecord>> FindByBatesNumber(string batesNumber, IFindMediaOptions? options = null, CancellationToken token = default)
    {
        return await ((IFindMedia)Finder).FindByBatesNumber(batesNumber, options, token);
    }

    /// <inheritdoc />
    public async Task<IReadOnlyArray<IMediaRecord>> FindByBatesNumber(IReadOnlyArray<string> batesNumbers, IFindMediaOptions? options = null, CancellationToken token = default)
    {
        return await ((IFindMedia)Finder).FindByBatesNumber(batesNumbers, options, token);
    }

    /// <inheritdoc />
    public async Task<IReadOnlyArray<IMediaRecord>> FindByName(string name, IFindMediaOptions? options = null, CancellationToken token = default)
    {
        return await ((IFindMedia)Finder).FindByName(name, options, token);
    }

    /// <inheritdoc />
    public Task<IReadOnlyArray<TResult>> Select<TResult>(IRecordRange? range = null) where TResult : class, IRecord
    {
        var items = new RecordList<TResult>();
        IEnumerable<TResult> subset;

        // Only FindInternal runs under the lock; the MaxCount trim and the copy into the new list
        // happen after it is released.
        using (TimedLocker.Lock(SyncRoot, true))
        {
            subset = FindInternal<TResult>(range?.Filter, false);
        }

        // Matches only a non-null range with HasMaxCount set. For example, MaxCount 5 over 12
        // matches keeps the first 5.
        if (range is { HasMaxCount: true })
        {
            subset = subset.Take(range.MaxCount);
        }

        items.AddRange(subset.ToReadOnly());

        return Task.FromResult(items.ReadOnly);
    }

    protected IReadOnlyList<TResult> FindInternal<TResult>(IRecordFilter? filter = null, bool removeUnmatched = false)
        where TResult : class, IRecord
    {
        IEnumerable<TRecord> items = this;

        // Records found by key are narrowed to TResult by FindRecords, then cast back to TRecord
        // so the later steps treat them like list items. A non-null filter is still applied to
        // them below.
        if (TryGetPrimaryKeyFilterValues(filter, out var keys))
        {
            // If we are searching for specific records by primary key then just return the collection of records directly
            items = Index.FindRecords<TResult>(keys).OfType<TRecord>();
        }
        else if (typeof(TRecord) != typeof(TResult))
        {
            items = ReadOnly.Where(i => i is TResult);
        }

        // With no filter and no pruning, the candidates are returned as they stand.
        if (filter == null && !removeUnmatched)
        {
            return items.ToReadOnly<TResult>();
        }

        // A null filter matches everything; it reaches this line only when removeUnmatched is
        // true.
        var subset = items.Where(s => filter?.IsMatch(s) ?? true).ToArray().ToReadOnly();

        if (removeUnmatched)
        {
            // The matched subset is passed to SetItems. On the primary-key path this subset holds
            // only the index hits.
            SetItems(subset);
        }

        return subset.ToReadOnly<TResult>();
    }

    private static bool TryGetPrimaryKeyFilterValues(IRecordFilter? filter, out IReadOnlyArray<int> results)
    {
        results = ReadOnlyArray<int>.Empty;

        if (filter == null)
        {
            return false;
        }

        // Only these three filter kinds can supply keys; any other filter falls back to a scan.
        if (filter is not (IRecordFilterList or PrimaryKeyFilter or PrimaryKeyInFilter))
        {
            return false;
        }

        // If we have a filter list, ensure that it contains at least one primary key filter or filter list
        if (filter is IRecordFilterList filters)
        {
            // A nested list counts as key-bearing here even if it turns out to contain no keys.
            var areNoPkFilters = filters.All(f => f is not (IRecordFilterList or PrimaryKeyFilter or PrimaryKeyInFilter));

            if (areNoPkFilters)
            {
                return false;
            }
        }

        var keys = new List<int>();

        GetPrimaryKeyFilterValues(filter, keys);
        results = keys.ToReadOnly();

        // A bare key filter succeeds even with zero keys, and FindRecords then returns an empty
        // array. A filter list succeeds only if at least one key was collected.
        return keys.Count > 0 || filter is not IRecordFilterList;
    }

    /// <summary>
    /// Walks nested lists depth-first and appends every key in order, duplicates included. Other
    /// filter kinds add nothing.
    /// </summary>
    private static void GetPrimaryKeyFilterValues(IRecordFilter? filter, List<int> results)
    {
        if (filter == null)
        {
            return;
        }

        if (filter is PrimaryKeyFilter itemFilter)
        {
            results.Add(itemFilter.Value);
            return;
        }

        if (filter is PrimaryKeyInFilter arrayFilter)
        {
            results.AddRange(arrayFilter.Values);
            return;
        }

        if (filter is not IRecordFilterList listFilter)
        {
            return;
        }

        foreach (var f in listFilter)
        {
            GetPrimaryKeyFilterValues(f, results);
        }
    }

    /// <summary>
    /// Gets the media finder for this record list.
    /// </summary>
    protected IMediaFinder Finder => _finder.Value;

    /// <summary>
    /// Gets the index for this record list.
    /// </summary>
    public new RecordIndex<TRecord> Index => (RecordIndex<TRecord>)base.Index;

    /// <inheritdoc />
    IReadOnlyArray<IRecord> IRecordList.ReadOnly => base.ReadOnly;
}
