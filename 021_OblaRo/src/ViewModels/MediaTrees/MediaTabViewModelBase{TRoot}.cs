using System.Text;
using Humanizer;

namespace OblaRo.ViewModels.MediaTrees;

public abstract class MediaTabViewModelBase<TRoot> : MediaTreeViewModelBase<TRoot>, IMediaTabViewModel where TRoot : class, ICaseRecord
{
	public Options<RecordSearchFilter> LocalFilters { get; } = new Options<RecordSearchFilter>();

	private string _searchStatus;
	private bool _isSearchBarVisible, _isSearchLocal;
	private SearchState _searchState;
	/// <summary>
	/// Generation counter bumped on every _searchState change. Code that awaits outside the lock
	/// saves it and compares afterwards to tell whether another transition happened in between.
	/// </summary>
	private int _searchStateId;
	/// <summary>
	/// Key of the filter criteria last searched, or null so the next criteria check always
	/// searches.
	/// </summary>
	private string _searchedFilterCriteriaKey;

	protected MediaTabViewModelBase(IMediaTreeContext<TRoot> mediaTreeContext) : base(mediaTreeContext)
	{
		IsSearchLocal = true;
		LocalFilters.ItemSelectedChanged += LocalFilters_ItemSelectedChanged;
		LocalFilters.ItemsChanged += LocalFilters_ItemsChanged;
		SetViewSynchronizationEnabled(LocalFilters, true);
	}

	public void ClearLocalSearchFilter()
	{
		var wasActiveOrApplied = IsLocalFilterActive || IsFilteredForAdmitted;

		// Notifications are held back so deselecting each filter does not start its own search.
		// The single criteria check at the end replaces them, and runs only if a filter was
		// actually in effect.
		using (LocalFilters.BeginNotifySuspensionScope())
		{
			foreach (var filter in LocalFilters.GetOptions().Where(i => i.IsSelected))
			{
				filter.IsSelected = false;
			}

			IsLocalFilterActive = false;
			// The core setter is used so the admitted flag does not start a search of its own
			// before the one below.
			SetFilteredForAdmittedCore(false);
		}

		OnPropertyChanged(nameof(IsSearchingOrFiltered));

		if (wasActiveOrApplied)
		{
			SearchIfFilterCriteriaChanged(IsSearchLocal);
		}
	}

	public async Task<bool> ShowFirstSearchResult()
	{
		var result = false;

		try
		{
			ICaseRecord selected;
			// Entering SelectingSearchResult under the lock makes any search in flight discard its
			// results.
			using (SyncLock.Lock())
			{
				if (_searchState.EqualsAny(SearchState.NotSearching, SearchState.SearchClearing))
				{
					return false;
				}

				selected = TreeItems.SelectedDescendants.FirstOrDefault()?.Item ?? TreeItems.FirstOrDefault()?.Item;

				if (selected != null)
				{
					result = true;
					_searchState = SearchState.SelectingSearchResult;
					_searchStateId++;
				}
			}

			if (selected != null)
			{
				TreeItems.SetItemSelection(ReadOnlyArray.AsReadOnlyArrayOf<ICaseRecord>(selected));

				await ClearSearch(showInViewer: true);
			}
		}
		catch (Exception e)
		{
			Log.Handle(e);
		}
		finally
		{
			// Runs on every path. It changes the state only if it is still parked in
			// SelectingSearchResult.
			RecoverSearchState(SearchState.SelectingSearchResult, SearchState.SearchComplete);
		}

		return result;
	}

	public void HandleAddClick()
	{
		try
		{
			OnAdd();
		}
		catch (Exception e)
		{
			Log.Handle(e);
		}
	}

	public override async Task Reload(bool forceRefresh)
	{
		if (!ViewModelContext.Case.TryHold(out var caseContext)) return;

		using (caseContext)
		{
			// With the search bar open, reloading repeats the search so the tree keeps showing
			// results rather than the full list.
			if (IsSearchBarVisible)
			{
				await Search(clearFirst: true);
			}
			else
			{
				TreeRoot.RefreshSorter();
				await base.Reload(forceRefresh);
			}
		}
	}
	public Task ClearSearch() => ClearSearch(showInViewer: false);
	private Task ClearSearch(bool showInViewer) => TaskHelper.InvokeOnThreadPool(async () =>
	{
		try
		{
			var selected = TreeItems.SelectedDescendants.FirstOrDefault()?.Item;

			// A global result that belongs to another tab is passed to that tab by message instead
			// of being selected here.
			if (!IsSearchLocal && IsResultOfAnotherTab(selected))
			{
				if (ClearSearchResults())
				{
					await Reload(true);
				}

				var msg = CreateHandOffMessage(selected, showInViewer);
				// For index search hand-off, the select assign is needed beyond the search frame
				// of reference - eg. this method may return, but because of timeout the select assign
				// still proceeds
				ViewModelContext.AppMessenger.SendAsync(msg).HandleFaulted();
				return;
			}

			if (ClearSearchResults())
			{
				await Reload(true);
			}

			if (selected != null)
			{
				await SelectRecord(selected);

				if (showInViewer)
				{
					MediaBarViewModelBase.SendShowInViewerRequest(ViewModelContext.AppMessenger, selected, Globals.HasFeature_Obsidian);
				}
			}
		}
		catch (Exception e)
		{
			Log.Handle(e);

			RecoverSearchState(SearchState.SelectingSearchResult, SearchState.SearchComplete);
			RecoverSearchState(SearchState.SearchClearing, SearchState.NotSearching);
		}
	});
	internal static ShowInMediaBarMessage CreateHandOffMessage(ICaseRecord selected, bool showInViewer)
	{
		return new ShowInMediaBarMessage(
			record: selected,
			ignoreFocus: true,
			showInViewer: showInViewer);
	}
	internal static bool IsResultOfAnotherTab(ICaseRecord selected)
	{
		if (selected == null || selected is TRoot)
		{
			return false;
		}

		// Notebooks always belong to another tab.
		if (selected is Notebook)
		{
			return true;
		}

		var media = selected as IMediaRecord;
		var l1 = selected is IMediaRecord ? media.FindL1Media() : null;
		// Media with no L1 media, or whose L1 media is this tab's root type, stays in this tab.
		return l1 is not null and not TRoot; // Hand-off if not providing search within the root record type
	}

	protected async Task Search(bool clearFirst)
	{
		try
		{
			var isValidSearchRequest = !string.IsNullOrWhiteSpace(SearchText);

			ExecutionToken token;
			IDisposable syncScope = SyncLock.Lock(isUrgent: true);
			try
			{
				var state = _searchState;
				// While a clear or result selection is in progress no search may start; dropping
				// the criteria key makes the next criteria check search again.
				if (state.EqualsAny(SearchState.SearchClearing, SearchState.SelectingSearchResult))
				{
					// Trap condition where a search occurs while the search was being closed; in this
					// state any search/filter settings must be discarded as they are likely expired
					_searchedFilterCriteriaKey = null;
					return;
				}

				// The lock is released before awaiting the reload so it is not held across the
				// await; nulling syncScope keeps the finally block from disposing it twice.
				if (!isValidSearchRequest && !IsFilteredOnly)
				{
					syncScope.Dispose();
					syncScope = null;
					await base.Reload(forceRefresh: true);
					await UpdateSearchResultStatus(TreeItems.Count);
					return;
				}

				if (state == SearchState.Searching)
				{
					// An inflight search should be killed before starting a new one
					ViewModelContext.SearchOp.CancelAllTokens();
				}

				// Enter a state that is considered blocked, allowing some grace period
				// for any app state changes (eg. caseClosed) to break the abort condition
				_searchState = SearchState.SearchPending;
				_searchStateId++;

				// Make sure that any attempts to load the tree are halted since these will
				// pull the tree back to its initial state
				ViewModelContext.LoadOp.CancelAllTokens();

				// The token is created inside the lock so that a concurrent caller's
				// CancelAllTokens either sees it or runs before it exists.
				token = ViewModelContext.SearchOp.CreateToken(cancelPrior: true);
			}
			finally
			{
				syncScope?.Dispose();
			}

			using (token)
			{
				await token.Run(async status => await Search(SearchText, clearFirst, status));
			}
		}
		catch (OperationCanceledException)
		{
		}
	}
	protected async Task Search(string search, bool clearFirst, IExecutionStatus status)
	{
		var cancellationToken = status.CancellationToken;

		try
		{
			int expectedSearchStateId;
			using (SyncLock.Lock())
			{
				if (_searchState.EqualsAny(SearchState.SearchClearing, SearchState.SelectingSearchResult))
				{
					_searchedFilterCriteriaKey = null;
					return;
				}

				_searchState = SearchState.Searching;
				_searchStateId++;
				expectedSearchStateId = _searchStateId;
			}

			if (clearFirst)
			{
				TreeRoot.ClearChildren();
			}

			SetSearchBarVisible(true);
			SearchStatus = Properties.Resources.MediaBar_Search_Searching;

			var maxResults = OblaRoContext.AppSettings.MediaBar.SearchMaxResultCount;
			var filters = SelectedFilters;
			var hasMoreResults = false;
			var matchCount = 0;

			if (cancellationToken.IsCancellationRequested)
			{
				return;
			}

			if (!ViewModelContext.Case.TryHold(out var caseContext))
			{
				return;
			}

			using (caseContext)
			{
				var options = new RecordSearchOptions(filters, maxResults)
				{
					QueryMatchLevel = IsSearchExact ? RecordSearchQueryMatchLevel.Exact : RecordSearchQueryMatchLevel.Contains
				};

				if (!IsFilteredOnly)
				{
					ViewModelContext.ClearExpandedStates();
					options.Query = search;
				}

				// With no local filter selected, SelectedFilters is null; the record source's
				// default filter is applied in its place.
				if (IsSearchLocal && !IsLocalFilterActive)
				{
					var isNonDepositionTab = typeof(TRoot) != typeof(Deposition);
					TreeRoot.RecordSource.GetDefaultFilter(isNonDepositionTab, out var defaultFilters);
					options.Filters = defaultFilters;
				}

				if (IsFilteredForAdmitted)
				{
					options.AdmittedMediaOnly = true;
				}

				var result = await TreeRoot.Search(options, caseContext, status);
				hasMoreResults = result.AreMoreResultsAvailable;
				matchCount = result.Count;
			}

			if (cancellationToken.IsCancellationRequested)
			{
				return;
			}

			using (SyncLock.Lock())
			{
				// Checked again under the lock because cancellation can arrive between the earlier
				// check and taking the lock.
				if (cancellationToken.IsCancellationRequested)
				{
					return;
				}

				// Any transition since this search entered Searching (a newer search, a clear or a
				// result selection) makes these results stale, so neither the status nor the state
				// is touched.
				if (_searchStateId != expectedSearchStateId)
				{
					return;
				}

				UpdateSearchResultStatus(matchCount, hasMoreResults).HandleFaulted();

				var state = _searchState;

				// Don't complete the search if actions were taken meanwhile
				// (eg. ClearSearch/timeout triggered this search)
				if (state.EqualsAny(SearchState.SearchClearing, SearchState.SelectingSearchResult))
				{
					return;
				}

				// Don't proceed if anything else is messing with state (expected state should be set)
				Guard.AreEqual(state, SearchState.Searching);

				_searchState = SearchState.SearchComplete;
				_searchStateId++;
			}
		}
		catch (OperationCanceledException)
		{
		}
	}

	protected virtual void OnSearchTextChanged()
	{
		// The tree is cleared before searching only when no search is active, so a search started
		// from idle does not show the unfiltered tree.
		var clearFirst = _searchState == SearchState.NotSearching;

		OnPropertyChanged(nameof(HasSearchText));
		Search(clearFirst).HandleFaulted();
	}

	protected override async Task OnCaseClosed(CaseClosedMessage msg)
	{
		await base.OnCaseClosed(msg);
		// Clear search results on thread pool to guarantee thread reentrancy. Otherwise
		// tree items will get cleared on the messenger thread, causing issue with blocked
		// background search work trying to get back on the message thread.
		TaskHelper.InvokeOnThreadPool(ClearSearchResults).HandleFaulted();
	}

	protected override Task OnRootRecordsInserted(IReadOnlyArray<IRecord> records)
	{
		// Inserts are skipped while searching or filtered so new root records are not mixed into
		// the results.
		return IsSearchingOrFiltered ? Task.CompletedTask : base.OnRootRecordsInserted(records);
	}

	protected virtual Task OnAdd()
	{
		return Task.CompletedTask;
	}

	private bool ClearSearchResults()
	{
		int clearStateId;

		using (SyncLock.Lock())
		{
			if (_searchState.EqualsAny(SearchState.NotSearching, SearchState.SearchClearing))
			{
				return false;
			}

			// Captured before the clear because expanded states are discarded below.
			var selectedDescendant = TreeItems.SelectedDescendants.FirstOrDefault();
			var selectedExpanded = selectedDescendant?.IsExpanded == true;

			// Clearing expanded states means we're discarding any session paths. If there's a single selected
			// descendant with an expanded state, retain the selection and expanded state as a single session
			// path
			ViewModelContext.ClearExpandedStates();
			if (selectedExpanded)
			{
				ViewModelContext.SetExpandedState(selectedDescendant.Item.AsReadOnlyArrayOfWhereNotNull(), isExpanded: true);
			}

			ViewModelContext.SearchOp.CancelAllTokens();

			// SearchClearing blocks new searches and forces SearchText to empty while the UI is
			// reset outside the lock.
			_searchState = SearchState.SearchClearing;
			_searchStateId++;
			clearStateId = _searchStateId;
			_searchedFilterCriteriaKey = null;
			UpdateSearchResultStatus(0);
		}

		// If resetting the UI throws, the state returns to NotSearching so it does not stay parked
		// in SearchClearing.
		try
		{
			IsSearchBarVisible = false;
			SearchText = string.Empty;
			TreeItems.ClearAll();
		}
		catch
		{
			RecoverSearchState(SearchState.SearchClearing, SearchState.NotSearching);
			throw;
		}

		// The id saved in clearStateId shows whether anything changed the state while the lock was released;
		// only an unchanged clear is completed to NotSearching.
		using (SyncLock.Lock())
		{
			if (_searchStateId != clearStateId)
			{
				// Search has been restarted; leave search state unmodified
				return true;
			}

			Guard.IsTrue(_searchState == SearchState.SearchClearing);
			_searchState = SearchState.NotSearching;
			_searchStateId++;
		}

		return true;
	}

	/// <summary>
	/// Changes the state only if it is still parked in the given state, so a transition made by
	/// someone else is never overwritten.
	/// </summary>
	private void RecoverSearchState(SearchState parkedState, SearchState recoveredState)
	{
		using (SyncLock.Lock(isUrgent: true))
		{
			if (_searchState == parkedState)
			{
				_searchState = recoveredState;
				_searchStateId++;
			}
		}
	}
	private Task UpdateSearchResultStatus(int matchCount, bool hasMoreResults = false)
	{
		return TaskHelper.InvokeOnThreadPool(() =>
		{
			using (SyncLock.Lock())
			{
				var label = IsSearchLocal ? DisplayName : Properties.Resources.MediaBar_Search_AllMedia;

				// With no text and no filter-only view, the status is cleared instead of showing a
				// count.
				if (!HasSearchText && !IsFilteredOnly)
				{
					SearchStatus = null;
					OnPropertyChanged(nameof(IsSearchingOrFiltered));
					return;
				}

				if (matchCount == 0)
				{
					SearchStatus = Properties.Resources.MediaBar_Search_NoMatchesFoundIn.Format(label);
					return;
				}

				var setting = OblaRoContext.AppSettings;
				var maxResults = setting.MediaBar.SearchMaxResultCount;

				// hasMoreResults is used to signify that the search may have returned more results that were desired
				var resultsText = hasMoreResults
					? $"more than {Math.Min(maxResults, matchCount)} matches"
					: Properties.Resources.MediaBar_Search_Match.ToQuantity(matchCount);

				SearchStatus = Properties.Resources.MediaBar_Search_MatchesFoundIn.Format(resultsText, label);
			}

			OnPropertyChanged(nameof(IsSearchingOrFiltered));
		});
	}

	private void LocalFilters_ItemSelectedChanged(object sender, ItemEventArgs<Option<RecordSearchFilter>> e)
	{
		var isActive = LocalFilters.Count(t => t.IsSelected) > 0;
		IsLocalFilterActive = isActive;
		OnPropertyChanged(nameof(IsSearchingOrFiltered));
		if (isActive && !IsSearchLocal)
		{
			// Setting IsSearchLocal runs its own criteria check through the setter, so no check is
			// made here.
			IsSearchLocal = true; // Special case when selecting filtered local results from global filter
		}
		else
		{
			SearchIfFilterCriteriaChanged(clearTree: IsSearchLocal);
		}
	}

	private void SearchIfFilterCriteriaChanged(bool clearTree)
	{
		var key = GetFilterCriteriaKey();
		// Unchanged criteria don't start a repeat search.
		if (key == _searchedFilterCriteriaKey) return;

		_searchedFilterCriteriaKey = key;
		SearchForFilterCriteria(clearTree).HandleFaulted();
	}

	protected virtual Task SearchForFilterCriteria(bool clearTree) => Search(clearTree);

	// Captures inputs to SearchForFilterCriteria so that unchanged criteria don't trigger a new search.
	private string GetFilterCriteriaKey()
	{
		var filters = LocalFilters.GetOptions();
		var builder = new StringBuilder(8 + filters.Count * 3);
		builder.Append(IsSearchLocal ? 'L' : 'G')
			.Append(IsFilteredForAdmitted ? 'A' : '-');
		for (var i = 0; i < filters.Count; i++)
		{
			if (filters[i].IsSelected) builder.Append(',').Append(i);
		}
		return builder.ToString();
	}

	private void LocalFilters_ItemsChanged(object sender, CollectionChangeEventArgs<Option<RecordSearchFilter>> e)
	{
		OnPropertyChanged(nameof(HasAnyLocalFilters));
	}
	private static IReadOnlyArray<RecordSearchFilter> AllFilters => RecordSearchFilter.ForAllTabs();
	// Search query is local:
	// -  Return selected local filters; no selected local filters means return NULL (return all results)
	// Search query is global:
	// -  Return all query filters
	protected IReadOnlyArray<RecordSearchFilter> SelectedFilters
	{
		get
		{
			if (IsSearchLocal)
			{
				var filters = LocalFilters.GetOptions().Where(t => t.IsSelected).Select(t => t.Value).WhereNotNull().ToReadOnly();
				// An empty selection returns null, meaning no local filter.
				return filters.Count <= 0 ? null : filters;
			}
			return AllFilters;
		}
	}

	/// <summary>
	/// True when only filters, and no search text, drive a local search.
	/// </summary>
	protected bool IsFilteredOnly => (IsLocalFilterActive || IsFilteredForAdmitted) && IsSearchLocal && !HasSearchText;

	public bool IsSearchingOrFiltered => HasSearchText || IsLocalFilterActive || IsFilteredForAdmitted;

	public string LocalFilterCaption => LocalFilters.FirstOrDefault()?.Name;

	private bool _isLocalFilterActive;
	public bool IsLocalFilterActive { get => _isLocalFilterActive; set => Notifier.SetProperty(ref _isLocalFilterActive, value); }

	private bool _isFilteredForAdmitted;
	public bool IsSearchExact
	{
		get => _isSearchExact;
		set
		{
			if (!Notifier.SetProperty(ref _isSearchExact, value, true)) return;

			OnPropertyChanged(nameof(IsSearchExact));
			Search(true).HandleFaulted();
		}
	}

	public bool IsFilteredForAdmitted
	{
		get => _isFilteredForAdmitted;
		set
		{
			if (!SetFilteredForAdmittedCore(value)) return;

			// Re-drive the filter criteria check. We don't flip IsSearchLocal here because
			// admitted-only is legal from either search direction and doesn't imply one.
			SearchIfFilterCriteriaChanged(clearTree: true);
		}
	}

	private bool _isSearchExact;

	// Setter-side state update without the filter criteria re-check, so a caller can update the
	// property and fire its own `SearchIfFilterCriteriaChanged` in a specific order.
	private bool SetFilteredForAdmittedCore(bool value)
	{
		if (!Notifier.SetProperty(ref _isFilteredForAdmitted, value, true)) return false;

		OnPropertyChanged(nameof(IsSearchingOrFiltered));
		OnPropertyChanged(nameof(IsFilteredForAdmitted));

		return true;
	}
	
	public bool HasAnyLocalFilters => LocalFilters.Count > 0;

	private string _searchText = string.Empty;
	public string SearchText
	{
		get => _searchText;
		set
		{
			using (SyncLock.Lock(true))
			{
				// Any text set during a clear, including text typed meanwhile, becomes empty so
				// the clear cannot start a new search.
				if (_searchState == SearchState.SearchClearing)
				{
					value = "";
				}
			}

			if (!Notifier.SetProperty(ref _searchText, value)) return;

			OnSearchTextChanged();
		}
	}

	public bool HasSearchText => !string.IsNullOrEmpty(SearchText);

	public string SearchStatus { get => _searchStatus; set => Notifier.SetProperty(ref _searchStatus, value); }

	public bool IsSearchBarVisible
	{
		get => _isSearchBarVisible;
		set
		{
			if (!SetSearchBarVisible(value)) return;

			if (value)
			{
				if (IsFilteredOnly)
				{
					Search(true).HandleFaulted();
				}
				else
				{
					UpdateSearchResultStatus(TreeItems.Count).HandleFaulted();
				}
			}
		}
	}

	/// <summary>
	/// Search calls this directly to show the bar without the public setter starting another
	/// search.
	/// </summary>
	private bool SetSearchBarVisible(bool value)
	{
		if (!Notifier.SetProperty(ref _isSearchBarVisible, value, true)) return false;

		// When the search bar closes, ensure sorter gets reset
		if (!value)
		{
			TreeRoot.RefreshSorter();
		}

		OnPropertyChanged(nameof(IsSearchBarVisible));

		return true;
	}

	public bool IsSearchLocal
	{
		get => _isSearchLocal;
		set
		{
			if (!Notifier.SetProperty(ref _isSearchLocal, value)) return;

			// Discard any remnants of local search filter when search direction is changed
			if (!value)
			{
				ClearLocalSearchFilter();
			}

			// Tree reset will happen on search result completion (if search still running), otherwise explicit reset
			if (IsSearchingOrFiltered)
			{
				SearchIfFilterCriteriaChanged(value);
			}
		}
	}

	private enum SearchState
	{
		NotSearching,
		SearchPending,
		Searching,
		SearchComplete,
		SearchClearing,
		SelectingSearchResult,
	}
}
