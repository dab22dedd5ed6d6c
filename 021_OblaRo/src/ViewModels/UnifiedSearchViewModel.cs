/*
 * Runs one search query across several providers at once and merges their rows into a single,
 * filterable result list for a dialog. Each query change cancels the previous search and starts
 * every provider again; each provider's rows come back on the dispatcher and are cached by group
 * name. Every rebuild concatenates the cached rows in provider order, limited to the chosen
 * source, and keeps the selected result if it is still present. Opening the view starts provider
 * sessions, rebuilds the source filters and searches the current query.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using OblaRo.Collections;
using OblaRo.Extensions;
using OblaRo.Logging;
using OblaRo.Services.UnifiedSearch;
using OblaRo.Threading;

namespace OblaRo.ViewModels;

[ServiceRegistration(typeof(IUnifiedSearchViewModel), CreationPolicy.PerDependency)]
public class UnifiedSearchViewModel : DialogViewModelBase, IUnifiedSearchViewModel
{
    public UnifiedSearchViewModel(
        IUnifiedSearchCommandProvider commandProvider,
        IUnifiedSearchMediaProvider mediaProvider,
        IUnifiedSearchSuggestionProvider suggestionProvider,
        IUnifiedSearchPreferencesProvider preferencesProvider,
        IUnifiedSearchHelpProvider helpProvider,
        IViewModelContext viewModelContext)
        : base(viewModelContext)
    {
        DisplayName = "Search";
        // Providers are sorted by GroupOrder once, and that order decides both the order of the
        // source filters and the order of merged results.
        _providers = new IUnifiedSearchProvider[] { commandProvider, mediaProvider, suggestionProvider, preferencesProvider, helpProvider }
            .OrderBy(static p => p.GroupOrder)
            .ToReadOnly();
    }

    public IReadOnlyObservableList<UnifiedSearchResultViewModel> Results =>
        _results;

    public IReadOnlyObservableList<UnifiedSearchSourceViewModel> Sources =>
        _sources;

    public string Query
    {
        get => _query;
        set
        {
            // A null value is stored as empty, and the search only reruns when the stored text
            // actually changes.
            if (Notifier.SetProperty(ref _query, value ?? string.Empty, nameof(Query)))
            {
                // HasChanged is set here on any change and is not reset anywhere in this class.
                HasChanged = true;
                HasQuery = string.IsNullOrEmpty(value) == false;
                RunSearch();
            }
        }
    }

    public UnifiedSearchResultViewModel? SelectedResult
    {
        get => _selectedResult;
        set => Notifier.SetProperty(ref _selectedResult, value, nameof(SelectedResult));
    }

    public bool HasChanged
    {
        get => _hasChanged;
        private set => Notifier.SetProperty(ref _hasChanged, value, nameof(HasChanged));
    }

    public bool HasResults
    {
        get => _hasResults;
        private set => Notifier.SetProperty(ref _hasResults, value, nameof(HasResults));
    }

    public bool HasQuery
    {
        get => _hasQuery;
        private set => Notifier.SetProperty(ref _hasQuery, value, nameof(HasQuery));
    }

    public string NoResultsText
    {
        get => _noResultsText;
        private set => Notifier.SetProperty(ref _noResultsText, value, nameof(NoResultsText));
    }

    protected override void OnViewAppearing()
    {
        base.OnViewAppearing();

        foreach (var provider in _providers)
        {
            // BeginSession is called on every provider, including ones that are unavailable and
            // get no filter entry below.
            provider.BeginSession();
        }

        _sources.Clear();

        // The "All" entry has a null group name and is selected by default, so results start
        // unfiltered.
        var all = new UnifiedSearchSourceViewModel("All", null, RequestSourceSelection);
        all.SetSelected(true);
        _sources.Add(all);

        foreach (var provider in _providers)
        {
            if (provider.IsAvailable == false)
            {
                continue;
            }

            // Unavailable providers get no filter, but RunSearch still queries them and their rows
            // still appear under "All".
            _sources.Add(new UnifiedSearchSourceViewModel(provider.FilterName, provider.GroupName, RequestSourceSelection));
        }

        RunSearch();
    }

    public void ToggleSource(int index)
    {
        // An out-of-range index is ignored.
        if (index < 0 || index >= _sources.Count)
        {
            return;
        }

        var source = _sources[index];
        source.IsSelected = source.IsSelected == false;
    }

    private void RequestSourceSelection(UnifiedSearchSourceViewModel source, bool selected)
    {
        // Deselecting a source falls back to "All". If the target is already selected nothing
        // happens, so deselecting "All" itself leaves it selected.
        var nextSelectedSource = selected
            ? source
            : _sources.FirstOrDefault(static s => s.IsAll);

        if (nextSelectedSource is null || nextSelectedSource.IsSelected)
        {
            return;
        }

        foreach (var current in _sources)
        {
            // Reference equality leaves exactly one source selected after the loop.
            current.SetSelected(ReferenceEquals(current, nextSelectedSource));
        }

        RebuildResults();
    }

    public void MoveSelection(int delta)
    {
        if (_results.Count == 0)
        {
            return;
        }

        // With no current selection the index is -1. For example, delta 1 then picks index 0, and
        // with 3 results at index 2 a delta of 5 clamps to 2.
        var currentIndex = _selectedResult == null ? -1 : _results.IndexOf(_selectedResult);
        var targetIndex = System.Math.Clamp(currentIndex + delta, 0, _results.Count - 1);
        SelectedResult = _results[targetIndex];
    }

    public async Task ExecuteSelected()
    {
        var selected = SelectedResult;
        if (selected == null)
        {
            return;
        }

        // The selection is captured before closing, and it only runs if the dialog actually
        // closed.
        if (await TryClose(DialogResult.Yes) == false)
        {
            return;
        }

        await selected.Execute();
    }

    private void RunSearch()
    {
        // Cancelling the previous token makes late results from the earlier query get dropped
        // instead of overwriting newer ones.
        _searchCts?.Cancel();

        var ct = (_searchCts = new CancellationTokenSource()).Token;
        var query = _query;

        foreach (var provider in _providers)
        {
            // Providers run concurrently and are not awaited, and any fault reaches HandleFaulted.
            _ = RunProviderSearch(provider, query, ct).HandleFaulted();
        }
    }

    private async Task RunProviderSearch(
        IUnifiedSearchProvider provider,
        string query,
        CancellationToken ct)
    {
        IReadOnlyList<UnifiedSearchResultViewModel> rows;
        try
        {
            rows = await provider.Search(query, ct);
        }
        catch (OperationCanceledException)
        {
            return;
        }
        catch when (ct.IsCancellationRequested)
        {
            return;
        }

        if (ct.IsCancellationRequested)
        {
            return;
        }

        // Cancellation is checked again on the dispatcher because a newer query may have started
        // while this callback was queued.
        ViewModelContext.Dispatcher.InvokeChecked(() =>
        {
            if (ct.IsCancellationRequested)
            {
                return;
            }

            // The rows replace whatever was cached for this group, so providers sharing a group
            // name overwrite each other.
            _groupResults[provider.GroupName] = rows;
            RebuildResults();
        });
    }

    private void RebuildResults()
    {
        var preserved = _selectedResult;
        // A selected entry other than "All" means results are filtered to that group.
        var selectedSource = _sources.FirstOrDefault(static s => s.IsSelected && s.IsAll == false);

        _results.Clear();
        foreach (var provider in _providers)
        {
            if (selectedSource is not null && selectedSource.GroupName != provider.GroupName)
            {
                continue;
            }

            if (_groupResults.TryGetValue(provider.GroupName, out var rows))
            {
                _results.AddRange(rows.ToReadOnly());
            }
        }

        // The previous selection survives if its row is still listed; otherwise the first row, or
        // null when empty, is selected.
        SelectedResult = preserved != null && _results.Contains(preserved)
            ? preserved
            : _results.FirstOrDefault();

        HasResults = _results.Count > 0;
        // For example, a selected source whose Name is "Media" gives "No results in Media".
        NoResultsText = selectedSource is null
            ? "No results"
            : $"No results in {selectedSource.Name}";
    }

    private readonly IReadOnlyArray<IUnifiedSearchProvider> _providers;

    private readonly ObservableList<UnifiedSearchResultViewModel> _results = [];
    private readonly ObservableList<UnifiedSearchSourceViewModel> _sources = [];

    private CancellationTokenSource? _searchCts;
    private UnifiedSearchResultViewModel? _selectedResult;
    private bool _hasResults;
    private bool _hasChanged;
    private bool _hasQuery;
    private string _query = string.Empty;
    private string _noResultsText = "No results";

    /// <summary>
    /// The cache is kept across source switches, so changing the filter rebuilds from stored rows
    /// without searching again.
    /// </summary>
    private readonly Dictionary<string, IReadOnlyList<UnifiedSearchResultViewModel>> _groupResults = new();
}
