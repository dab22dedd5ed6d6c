/*
 * Searches for media records across four levels, each reached through its RecordFinderSource
 * delegate. Find tries each kind of match in turn and stops at the first one with results. A media
 * id lookup fetches all L1 records in one query, then walks down one level per step. Every result
 * set passes through Limit, which caps it and adds it to the options' ExactMatches.
 */
using OblaRo.Data;
using OblaRo.Models;

namespace OblaRo.Collections;

/// <summary>
/// Finds media records by media id, name or Bates number in the records its sources supply (a
/// record list or a database).
/// </summary>
public class MediaFinder : IMediaFinder
{
    public MediaFinder(
        RecordFinderSource<IL1Media> l1MediaFinder,
        RecordFinderSource<IL2Media> l2MediaFinder,
        RecordFinderSource<IL3Media> l3MediaFinder,
        RecordFinderSource<IL4Media> l4MediaFinder)
    {
        L1MediaFinder = l1MediaFinder;
        L2MediaFinder = l2MediaFinder;
        L3MediaFinder = l3MediaFinder;
        L4MediaFinder = l4MediaFinder;
    }

    public RecordFinderSource<IL1Media> L1MediaFinder { get; }

    public RecordFinderSource<IL2Media> L2MediaFinder { get; }

    public RecordFinderSource<IL3Media> L3MediaFinder { get; }

    public RecordFinderSource<IL4Media> L4MediaFinder { get; }

    /// <summary>
    /// Finds by media id when <paramref name="query"/> is one, else by Bates number, else by name.
    /// </summary>
    public async Task<IReadOnlyArray<IMediaRecord>> Find(string query, IFindMediaOptions? options = null, CancellationToken token = default)
    {
        // A blank query gives an empty result without any lookup.
        if (string.IsNullOrWhiteSpace(query))
            return ReadOnlyArray<IMediaRecord>.Empty;

        // "ABC" does not parse as a media id, so it gives no results and the search falls through
        // to Bates numbers, then to names.
        var found = await FindByMediaId(query, options, token).ConfigureAwait(false);
        if (found.Count == 0)
            found = await FindByBatesNumber(query, options, token).ConfigureAwait(false);
        if (found.Count == 0)
            found = await FindByName(query, options, token).ConfigureAwait(false);
        return found;
    }

    /// <summary>
    /// Text that does not parse as a media id gives an empty result without querying.
    /// </summary>
    public Task<IReadOnlyArray<IMediaRecord>> FindByMediaId(string mediaId, IFindMediaOptions? options = null, CancellationToken token = default)
        => MediaId.TryParse(mediaId, out var id)
            ? FindByMediaId(ReadOnlyArray.AsReadOnlyArrayOf(id), options, token)
            : Task.FromResult(ReadOnlyArray<IMediaRecord>.Empty);

    /// <summary>
    /// Finds the L1 media by barcode, then each level below by the barcode id under its parent.
    /// </summary>
    public async Task<IReadOnlyArray<IMediaRecord>> FindByMediaId(IReadOnlyArray<MediaId> mediaIds, IFindMediaOptions? options = null, CancellationToken token = default)
    {
        var results = new List<IMediaRecord>();
        // Empty ids are dropped and duplicates removed before querying.
        var ids = mediaIds.Where(i => !i.IsEmpty).Distinct().ToArray();
        if (ids.Length == 0)
            return ReadOnlyArray<IMediaRecord>.Empty;

        // One query fetches every L1 record whose barcode is among the ids.
        var l1s = await L1MediaFinder(new RecordRange(new L1BarcodeInFilter(ids.Select(i => i.Id).Distinct().ToArray()))).ConfigureAwait(false);
        foreach (var id in ids)
        {
            token.ThrowIfCancellationRequested();
            // L1 barcodes are matched without regard to case.
            var l1 = l1s.FirstOrDefault(r => string.Equals(r.Id, id.Id, StringComparison.OrdinalIgnoreCase));
            if (l1 is null)
                continue;

            IMediaRecord? found = l1;
            // The id's Level sets the depth. A level-3 id finds its L2 under the L1, then its L3
            // under that L2. Any missing child makes found null, and the id is skipped.
            if (id.Level >= 2)
                found = await FindChild(L2MediaFinder, new L1IdFilter(l1.AutoId), id.L2BarcodeId).ConfigureAwait(false);
            if (found is not null && id.Level >= 3)
                found = await FindChild(L3MediaFinder, new L2IdFilter(found.AutoId), id.L3BarcodeId).ConfigureAwait(false);
            if (found is not null && id.Level >= 4)
                found = await FindChild(L4MediaFinder, new L3IdInFilter(found.AutoId), id.L4BarcodeId).ConfigureAwait(false);

            if (found is not null)
                results.Add(found);
        }

        return Limit(results, options);
    }

    public async Task<IReadOnlyArray<IMediaRecord>> FindByName(string name, IFindMediaOptions? options = null, CancellationToken token = default)
    {
        var results = new List<IMediaRecord>();
        // The same name filter runs at every level, so results come L1 first and L4 last.
        var range = new RecordRange(new MediaNameFilter(name));
        results.AddRange(await L1MediaFinder(range).ConfigureAwait(false));
        results.AddRange(await L2MediaFinder(range).ConfigureAwait(false));
        results.AddRange(await L3MediaFinder(range).ConfigureAwait(false));
        results.AddRange(await L4MediaFinder(range).ConfigureAwait(false));
        return Limit(results, options);
    }

    public Task<IReadOnlyArray<IMediaRecord>> FindByBatesNumber(string batesNumber, IFindMediaOptions? options = null, CancellationToken token = default)
        => FindByBatesNumber(ReadOnlyArray.AsReadOnlyArrayOf(batesNumber), options, token);

    public async Task<IReadOnlyArray<IMediaRecord>> FindByBatesNumber(IReadOnlyArray<string> batesNumbers, IFindMediaOptions? options = null, CancellationToken token = default)
    {
        var numbers = batesNumbers.Where(b => !string.IsNullOrWhiteSpace(b)).ToArray();
        if (numbers.Length == 0)
            return ReadOnlyArray<IMediaRecord>.Empty;

        // Bates numbers are looked up among L2 records only.
        var found = await L2MediaFinder(new RecordRange(new BatesNumberInFilter(numbers))).ConfigureAwait(false);
        return Limit(found.Cast<IMediaRecord>().ToList(), options);
    }

    private static async Task<IMediaRecord?> FindChild<TRecord>(RecordFinderSource<TRecord> source, IRecordFilter parentFilter, int barcodeId)
        where TRecord : class, IMediaRecord
    {
        // The child must be under the parent and have the barcode id. The first match is taken.
        var filter = new RecordFilterList(RecordFilterCombineMethod.And, parentFilter, new BarcodeIdFilter(barcodeId));
        return (await source(new RecordRange(filter)).ConfigureAwait(false)).FirstOrDefault();
    }

    /// <summary>
    /// Adds the results to the options' exact matches and keeps no more than the options' range allows.
    /// </summary>
    private static IReadOnlyArray<IMediaRecord> Limit(List<IMediaRecord> results, IFindMediaOptions? options)
    {
        // Without options or a range, nothing is cut.
        var max = options?.Range?.MaxCount ?? int.MaxValue;
        // Duplicates are removed before the cap, so they do not count toward MaxCount.
        var limited = results.Distinct().Take(max).ToArray().AsReadOnlyArray();
        // Every call adds its kept results to the shared ExactMatches, including calls made by
        // Find.
        options?.ExactMatches.AddRange(limited);
        return limited;
    }
}
