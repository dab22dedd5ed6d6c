/*
 * Runs a record search and fills the tree with its results. Search decides between a media search,
 * a notebook search or both, based on the filters and the record source. The media search replaces
 * the root children with one page of records. The notebook search marks matching notebooks with a
 * metadata key and inserts them under their ancestors. If the page is still short, it then pages
 * through media in batches of 500 and adds the notebooks that hold them as attachments. The marker
 * key is the shared state: AddMatches counts marked nodes to know how full the page is, so
 * ClearMatchMarkers must run before the first AddMatches of a search.
 */
using System.Diagnostics;
using OblaRo.Collections;
using OblaRo.Data;
using OblaRo.Extensions;
using OblaRo.Models;
using OblaRo.Services;
using OblaRo.Threading;
using OblaRo.ViewModels.MediaTrees;

namespace OblaRo.ViewModels;

/// <summary>
/// Provides record search functionality for the Media Organizer tree.
/// </summary>
public static class TreeRecordRootSearchExtensions
{
	/// <summary>
	/// Metadata key set to "1" on each notebook counted as a match; AddMatches counts nodes
	/// carrying it to find how many result slots are already used.
	/// </summary>
	private const string MatchMarkerKey = "TRVM_IsMatch";

    /// <summary>
    /// Searches the database for notebooks and media based on the specified criteria.
    /// </summary>
    public static async Task<TreeSearchResultInfo> Search(this ITreeRecordRootViewModel vm, IRecordSearchOptions options, ICaseContext caseContext, IExecutionStatus status)
    {
        // Scoped status for this search; the finally block cancels it whether the searches finish
        // or throw.
        var searchStatus = new ExecutionStatus(status, enableCancellationSupport: true, ExecutionHint.None);
        var hasMoreResults = false;
        // An already-cancelled caller gets an empty result with a false cancelled flag, the flag
        // the cancelled paths in SearchNotebooks set to true.
        if(searchStatus.CancellationToken.IsCancellationRequested)
            return new TreeSearchResultInfo(0, options.ResultRange, false, false);

        var matchCount = 0;
        var stopwatch = Stopwatch.StartNew();
        // A non-blank query removes the children sorter; an empty query restores the usual sort
        // through RefreshSorter.
        if(!string.IsNullOrWhiteSpace(options.Query))
            vm.Children.Sorter = null;
        else
            vm.RefreshSorter();
        
        try
        {
            // Filters being null counts as no match because of the == true comparison, so only a
            // NotebookRecordSource makes it a notebook search then.
            var isNotebookSearch = options.Filters?.Any(s => s.NotebookType.HasValue) == true || vm.RecordSource is NotebookRecordSource;
            
            // Media search runs when a filter wants media outside notebooks, or whenever this is
            // not a notebook search, so both searches can run; e.g. a notebook source with only
            // notebook-media filters skips it and clears the children instead.
            if(options.Filters?.Any(s => s.IsAnyMedia && !s.IsNotebookMedia.GetValueOrDefault()) == true || isNotebookSearch == false)
            {
                var mediaResults = await SearchMedia(vm, options, caseContext, searchStatus);
                if(mediaResults.AreMoreResultsAvailable)
                    hasMoreResults = true;

                matchCount += mediaResults.Count;
            }
            else
            {
                // Clearing leaves the notebook search to build the tree from an empty root.
                vm.Children.ClearAll();
            }

            if (isNotebookSearch)
            {
                var notebookResults = await SearchNotebooks(vm, options, caseContext, searchStatus);
                if(notebookResults.AreMoreResultsAvailable)
                    hasMoreResults = true;
                
                matchCount += notebookResults.Count;
            }
        }
        finally
        {
            searchStatus.Cancel();
            stopwatch.Stop();
        }

        // The count sums both searches, and hasMoreResults is true if either search reported more.
        return new TreeSearchResultInfo(matchCount, options.ResultRange, hasMoreResults, false);
    }
    
    private static async Task<TreeSearchResultInfo> SearchMedia(ITreeRecordRootViewModel vm, IRecordSearchOptions options, ICaseContext caseContext, IExecutionStatus status)
    {
        var perf = PerformanceTimer.StartNew($"\"{options.Query}\"");
        var hasMoreResults = false;
        try
        {
            status.ThrowIfCancellationRequested();

            var totalMessage = "Searching media";
            if(string.IsNullOrWhiteSpace(options.Query) == false)
                totalMessage += $" for '{options.Query}'";
            status.Message = $"{totalMessage}...";
            
            var media = ReadOnlyArray<IMediaRecord>.Empty;
            // Opening the repository ignores cancellation; only the FindRecords query uses the
            // status token.
            using (var repo = await caseContext.Repository.OpenRead(CancellationToken.None))
            {
                var opts = new RecordSearchOptions(options);
                // Asks for one record past the range end so a surplus shows that more exist; if a
                // 50-long range returns 51 records, Take keeps 50 and the extra sets
                // hasMoreResults.
                opts.ResultRange = new RangeI(options.ResultRange.Begin, Math.Min(options.ResultRange.End + 1, int.MaxValue));
                media = (await repo.FindRecords(opts, status.CancellationToken))
                    .OfType<IMediaRecord>().ToReadOnly();
            }

            // Children are replaced while holding their SyncRoot lock.
            using (var child = TimedLocker.Lock(vm.Children.SyncRoot, false))
            {
                var targetMedia = media.Take(options.ResultRange.Length).ToReadOnly();
                if (targetMedia.Count < media.Count)
                    hasMoreResults = true;

                vm.Children.SetItems(targetMedia, status);
            }
        }
        finally
        {
            perf.Stop();
        }
        // The count reported is the root child count after SetItems.
        return new TreeSearchResultInfo(vm.ChildCount, options.ResultRange, hasMoreResults, false);
    }

    /// <summary>
    /// Searches for notebooks matching the given criteria.
    /// </summary>
    private static async Task<TreeSearchResultInfo> SearchNotebooks(ITreeRecordRootViewModel vm, IRecordSearchOptions options, ICaseContext caseContext, ExecutionStatus status)
    {
        var perf = PerformanceTimer.StartNew($"\"{options.Query}\"");
        var hasMoreResults = false;
        var matchCount = 0;
        try
        {
            // Build search message
            var totalMessage = "Searching notebooks";
            if(string.IsNullOrWhiteSpace(options.Query) == false)
                totalMessage += $" for '{options.Query}'";
            status.Message = $"{totalMessage}...";
            
            // Find notebooks that match our search criteria
            var matchingNotebookSearch = new RecordFilterList(RecordFilterCombineMethod.Or);
            // Each notebook-container or native-file filter adds one clause to an Or list; a query
            // at or above BeginsWith uses the Contains filter, a lower level the plain name
            // filter, and no query matches every container or native notebook.
            if(options.Filters?.Any(s => s.IsNotebookContainer.GetValueOrDefault()) == true)
            {
                if(string.IsNullOrWhiteSpace(options.Query) == false)
                {
                    if(options.QueryMatchLevel >= RecordSearchQueryMatchLevel.BeginsWith)
                        matchingNotebookSearch.Add(new NotebookNameContainsFilter(options.Query));
                    else
                        matchingNotebookSearch.Add(new NotebookNameFilter(options.Query));
                }
                else
                {
                    matchingNotebookSearch.Add(new NotebookIsContainerFilter(true));
                }
            }
            if(options.Filters?.Any(s => s.IsNotebookNativeFile.GetValueOrDefault()) == true)
            {
                if(string.IsNullOrWhiteSpace(options.Query) == false)
                {
                    if(options.QueryMatchLevel >= RecordSearchQueryMatchLevel.BeginsWith)
                        matchingNotebookSearch.Add(new NotebookNativeFilenameContainsFilter(options.Query));
                    else
                        matchingNotebookSearch.Add(new NotebookNativeFilenameFilter(options.Query));
                }
                else
                {
                    matchingNotebookSearch.Add(new NotebookIsNativeFilter(true));
                }
            }
            
            // One extra notebook is requested to detect more results, except when Length is
            // int.MaxValue, where End + 1 could overflow.
            var resultRange = options.ResultRange;
            if(options.ResultRange.Length < int.MaxValue)
                resultRange = new RangeI(options.ResultRange.Begin, options.ResultRange.End + 1);
            
            var notebookRange = new RecordRange(matchingNotebookSearch, resultRange);
            var matchingNotebooks = await caseContext.Repository.Read(r => r.Select<Notebook>(notebookRange));

            // Clear old markers
            ClearMatchMarkers(vm);

            // AddMatches gets the unextended range, so it adds at most Length matches and reports
            // more when the extra notebook is left out.
            var results = await AddMatches(matchingNotebooks, vm, options.ResultRange, caseContext, status); 
            // Notebooks alone filled the page, so the media pass is skipped.
            if(results.Count >= results.ResultRange.Length)
                return results;

            if(results.AreMoreResultsAvailable)
                hasMoreResults = true;

            matchCount = results.Count;
            
            // At this point, we have a sufficient number of notebooks loaded to satisfy the search term.
            // We subsequently need to find all media results which are in those notebooks (or deeper)
            // rather than searching all media.
            var batchSize = 500;
            // The media paging starts at the page's Begin and moves on by batchSize each pass.
            var batchStart = options.ResultRange.Begin;
            // matchCount is taken from AddMatches, which counts every marked node in the tree, so
            // it grows as notebooks holding matched media get marked.
            while(matchCount < options.ResultRange.Length)
            {
                status.ThrowIfCancellationRequested();

                // Hard limit: past 1,000,000 the status is cancelled and the throw lands in the
                // catch below, which returns a cancelled result.
                if(batchStart > 1_000_000)
                {
                    Log.Warning($"Notebook search forcibly terminated at {batchStart}");
                    status.Cancel();
                    throw new OperationCanceledException();
                }
                
                // Build media search
                var batchRange = new RangeI(batchStart, batchStart + batchSize - 1);
                batchStart = batchStart + batchSize;
                // Only notebook-media filters are kept; when one of them has no MediaType,
                // RecordSearchFilter.AllMediaTypes is appended.
                var mediaFilters = options.Filters?.Where(o => o.IsNotebookMedia.GetValueOrDefault()).ToList() ?? new List<RecordSearchFilter>();
                if(mediaFilters.Any(q => q.IsNotebookMedia.GetValueOrDefault() && q.MediaType.HasValue == false))
                    mediaFilters.AddRange(RecordSearchFilter.AllMediaTypes);
                
                // Perform a new search with media options
                var batchOpts = new RecordSearchOptions(options)
                {
                    Filters = mediaFilters,
                    ResultRange = batchRange
                };
                var newMedia = await caseContext.Repository.Read(r => r.FindRecords(batchOpts, status.CancellationToken));
                // An empty batch means the media results are used up.
                if(newMedia.Count == 0)
                    break;
                
                status.ThrowIfCancellationRequested();

                // Get ancestor notebooks for an attachment
                var matchIds = newMedia.SelectToReadOnly(m => m.DatabaseId);
                // From the matched media ids, only the ids that are notebooks are kept, and those
                // notebooks are loaded to be added as matches.
                var databaseIdsHavingNotebookAttachments = await caseContext.Repository.Read(r => r.FindDatabaseIdsHavingAttachments(matchIds, false, default));
                var notebookIdsFromAttachments = databaseIdsHavingNotebookAttachments.Where(i => i.Is<Notebook>()).Select(i => i.PrimaryKey).ToReadOnly();
                var attachmentFilter = new PrimaryKeyInFilter(notebookIdsFromAttachments);
                var notebooks = await caseContext.Repository.Read(r => r.Select<Notebook>(new RecordRange(attachmentFilter), status));
                
                // Add matching media attachments
                results = await AddMatches(notebooks, vm, options.ResultRange, caseContext, status);

                // A report of more results from any batch keeps hasMoreResults true.
                if(results.AreMoreResultsAvailable)
                    hasMoreResults = true;

                // The count already includes markers from earlier batches, because AddMatches
                // recounts the whole tree.
                matchCount = results.Count;
            }

            return new TreeSearchResultInfo(matchCount, options.ResultRange, hasMoreResults, false);
        }
        catch(OperationCanceledException)
        {
            // Cancellation, including the 1,000,000 limit, returns the partial count with the
            // cancelled flag set.
            return new TreeSearchResultInfo(matchCount, options.ResultRange, hasMoreResults, true);
        }
        finally
        {
            perf.Stop();
        }
    }

    /// <summary>
    /// Removes the marker from every loaded record that has metadata, so the next AddMatches count
    /// starts at zero.
    /// </summary>
    private static void ClearMatchMarkers(ITreeRecordRootViewModel vm)
    {
        foreach (var child in vm.Descendants.OfType<ITreeRecordViewModel>())
        {
            if(child.Item is IRecord r && r.HasMetadata)
                r.Metadata.TryRemove(MatchMarkerKey, out _);
        }
    }

    /// <summary>
    /// Adds matching notebooks to the specified result set, updating overall match count and paths to relevant nodes.
    /// </summary>
    private static async Task<TreeSearchResultInfo> AddMatches(IReadOnlyList<Notebook> matches, ITreeRecordRootViewModel vm, RangeI resultRange, ICaseContext caseContext, ExecutionStatus status)
    {
        // Snapshot of the tree taken before any insertion; both the match count and the known
        // primary keys come from it.
        var allResults = vm.Descendants.OfType<ITreeRecordViewModel>().ToReadOnly();
        // Nodes without an item count as unmarked.
        var existingMatchCount = allResults.Count(n => n.Item?.Metadata.ContainsKey(MatchMarkerKey) ?? false);
        
        // With no new matches, the count of already-marked nodes is returned and no more are
        // reported.
        if(matches.Count == 0)
            return new TreeSearchResultInfo(existingMatchCount, resultRange, false, false);
        
        // Get set of matching notebooks and ancestors
        var batchSize = resultRange.Length - existingMatchCount; 
        var matchesToAdd = matches.Take(batchSize).ToReadOnly();
        var currentMatchCount = existingMatchCount + matchesToAdd.Count; 
        var hasMore = matchesToAdd.Count < matches.Count;

        // Markers are set before the tree work, so the returned count includes these notebooks
        // even if the work below is cancelled.
        foreach (var db in matchesToAdd)
            db.Metadata.TryAdd(MatchMarkerKey, "1");
            
        try
        {
            status.ThrowIfCancellationRequested();

            // The page was already full: the shared status is cancelled and the existing count is
            // returned, which also ends the caller's batch loop.
            if(existingMatchCount >= resultRange.Length)
            {
                status.Cancel();
                return new TreeSearchResultInfo(existingMatchCount, resultRange, hasMore, false);
            }
            
            // Collects the ancestor keys of each match, so the path to every match can be built.
            var parentIds = matchesToAdd.SelectToReadOnly(m => m.DatabaseId)
                .SelectMany(i => i.AncestorPrimaryKeys)
                .ToReadOnly();
            
            // Only ancestors not already in the tree are loaded; items without one map to key 0.
            var existingIds = allResults.Select(i => i.Item?.PrimaryKey ?? 0).Distinct();
            var remainingIds = parentIds.Except(existingIds).ToReadOnly();
            var remainingParents = new PrimaryKeyInFilter(remainingIds);

            var matchIds = await caseContext.Repository.Read(r => r.Select<Notebook>(new RecordRange(remainingParents), status: status));
            var matchingNotebooks = matchIds.Concat(matchesToAdd);
            // Insertion goes in DatabaseId order; a notebook whose parent node cannot be found is
            // skipped, not queued.
            matchingNotebooks = matchingNotebooks.OrderBy(a => a.DatabaseId).ToReadOnly();
            
            var toExpand = new List<ITreeRecordViewModel>();
            // A 200 ms delay is awaited after each batch of five notebooks.
            foreach (var batch in matchingNotebooks.Batch(5))
            {
                foreach (var notebook in batch)
                {
                    status.ThrowIfCancellationRequested();
                    // ParentId 0 is a top-level notebook: an existing root node is marked,
                    // otherwise a new one is added to the root.
                    if(notebook.ParentId == 0)
                    {
                        var node = vm.Children.FirstOrDefault(c => c.Item.IsEquivalent(notebook));
                        if(node == null)
                        {
                            var newNode = CreateNode(notebook, vm.TreeContext);
                            vm.Children.TryAdd(newNode);
                        }
                        else
                        {
                            MarkExistingNodeAsMatch(node);
                        }
                        continue;
                    }
                    
                    // The parent is looked up by primary key across all loaded descendants.
                    var parentNode = vm.FindDescendants<ITreeRecordViewModel>().FirstOrDefault(i => i.Item?.PrimaryKey == notebook.ParentId);
                    if(parentNode == null)
                    {
                        parentNode = toExpand.FirstOrDefault(i => i.Item?.PrimaryKey == notebook.ParentId);
                        if(parentNode == null)
                            continue;
                    }
                        
                    // An existing equal child is marked; a new child clears the parent's
                    // IsExpandableOverride so it can expand.
                    var parentChild = parentNode.Children.FirstOrDefault(c => c.Item.IsEquivalent(notebook));
                    if(parentChild == null)
                    {
                        var newNode = CreateNode(notebook, vm.TreeContext);
                        parentNode.Children.TryAdd(newNode);
                        parentNode.IsExpandableOverride = null;
                    }
                    else
                    {
                        MarkExistingNodeAsMatch(parentChild);
                    }
                    // The parent is expanded so the match is visible.
                    parentNode.IsExpanded = true;
                }
                await Task.Delay(200);
            }

            return new TreeSearchResultInfo(currentMatchCount, resultRange, hasMore, false);
        }
        catch(OperationCanceledException)
        {
            // The count was computed before the tree work, so a cancelled result still reports
            // every notebook marked above.
            return new TreeSearchResultInfo(currentMatchCount, resultRange, hasMore, true);
        }
    }

    /// <summary>
    /// Only Notebook items get the marker; other node items are left unchanged.
    /// </summary>
    private static void MarkExistingNodeAsMatch(ITreeRecordViewModel node)
    {
        if(node.Item is Notebook nb)
            nb.Metadata.TryAdd(MatchMarkerKey, "1");
    }

    /// <summary>
    /// Creates a new tree node for a notebook and configures its properties.
    /// </summary>
    private static ITreeRecordViewModel CreateNode(Notebook notebook, IMediaTreeContext ctx)
    {
        var newNode = ctx.CreateNode();
        newNode.Item = notebook;
        
        // Non-container notebooks need no child settings.
        if(!notebook.IsContainer)
            return newNode;
            
        // Containers do not load children on their own; their children come from AddMatches, and
        // an empty container is shown as not expandable.
        newNode.AutoLoadChildren = false;
        if(notebook.Children.Count == 0)
            newNode.IsExpandableOverride = false;
            
        return newNode;
    }
}
