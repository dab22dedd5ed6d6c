using System.Collections.Generic;

namespace OblaRo.ViewModels.Designations;

/// <summary>
/// Provides auto-ProSync queue behavior for the Transcripts Toolkit view.
/// </summary>
[ServiceRegistration(CreationPolicy.PerDependency, typeof(IProSyncQueueViewModel))]
public class ProSyncQueueViewModel : WindowViewModelBase, IProSyncQueueViewModel, IProSyncStoreHost, ICaseScopedViewModel
{
	private IProSyncQueueItemViewModel _selectedItem;
	private bool? _isProSyncStoreVisibleOverride = null;
	/// <summary>
	/// This starts empty rather than null, so filtering and counts work before the first load.
	/// </summary>
	private IReadOnlyArray<RecordOption<Deposition>> _allDepositions = ReadOnlyArray<RecordOption<Deposition>>.Empty;
	private string _depositionFilter;
	private IReadOnlyArray<RecordOption<Deposition>> _depositions = ReadOnlyArray<RecordOption<Deposition>>.Empty;
	private bool _isStoreExpanded;

	/// <summary>
	/// Creates a new ProSyncQueueViewModel.
	/// </summary>
	public ProSyncQueueViewModel(ICaseContext caseContext, Func<IProSyncStoreHost, IAutoSyncStoreViewModel> storeFactory, IProSyncQueueService syncQueue, ITranscriptToolkit transcriptToolkit, IViewModelContext viewModelContext)
		: base(viewModelContext)
	{
		DisplayName = "ProSync Queue";
		CaseContext = caseContext;
		SyncQueue = syncQueue;
		TranscriptToolkit = transcriptToolkit;
		// The store is built with this instance as its host before any event can call StoreModel.
		StoreModel = storeFactory(this);
		StoreModel.ProSyncActivated += StoreModel_ProSyncActivated;

		// Items reads SyncQueue.Items, so SyncQueue must be assigned before this line and before
		// the CollectionChanged subscription.
		this.SetViewSynchronizationEnabled<IProSyncQueueItemViewModel>(Items);

		SyncQueue.PropertyChanged += SyncQueue_PropertyChanged;
		SyncQueue.ItemChanged += SyncQueue_ItemChanged;
		SyncQueue.ItemMediaAdded += SyncQueue_ItemMediaAdded;
		Items.CollectionChanged += Items_CollectionChanged;
		TranscriptToolkit.DepositionsChanged += TranscriptToolkit_DepositionsChanged;
	}

	/// <summary>
	/// Gets the current case context.
	/// </summary>
	public ICaseContext CaseContext { get; }
	/// <summary>
	/// Gets the ProSync queue service.
	/// </summary>
	public IProSyncQueueService SyncQueue { get; }
	/// <summary>
	/// Gets the transcript toolkit service.
	/// </summary>
	public ITranscriptToolkit TranscriptToolkit { get; }

	/// <summary>
	/// Gets the hosted auto-sync store.
	/// </summary>
	public IAutoSyncStoreViewModel StoreModel { get; }

	/// <summary>
	/// Gets the transcripts in the ProSync queue. These are the same view models held by the
	/// toolkit's work-order queue, so the two always show the exact same data.
	/// </summary>
	public ObservableList<IProSyncQueueItemViewModel> Items => SyncQueue.Items;

	/// <summary>
	/// Gets or sets the selected queue transcript.
	/// </summary>
	public IProSyncQueueItemViewModel SelectedItem
	{
		get { return _selectedItem; }
		set
		{
			// An unchanged selection raises nothing and skips the store refresh.
			if (!Notifier.SetProperty(ref _selectedItem, value)) { return; }
			OnPropertyChanged(nameof(HasSelectedItem));
			OnPropertyChanged(nameof(CanSelectedItemMoveUp));
			OnPropertyChanged(nameof(CanSelectedItemMoveDown));
			OnPropertyChanged(nameof(SelectedDeposition));
			OnPropertyChanged(nameof(SelectedItem));

			// Renewals are only available for the transcript selected in the queue.
			OblaRo.Extensions.TaskExtensions.HandleFaulted(StoreModel.Refresh(), LogAspect.DefaultErrorHandling);
		}
	}

	/// <summary>
	/// Gets or sets a value indicating whether the hosted store is expanded.
	/// </summary>
	public bool IsStoreExpanded
	{
		get { return _isStoreExpanded; }
		set { Notifier.SetProperty(ref _isStoreExpanded, value); }
	}

	/// <summary>
	/// Gets the queue item currently syncing, or <see langword="null"/> when idle. This is what
	/// the toolkit's queue pane shows while ProSync is running.
	/// </summary>
	public IProSyncQueueItemViewModel RunningItem => SyncQueue.RunningItem;

	/// <summary>
	/// Gets a value indicating whether a queue item is syncing.
	/// </summary>
	public bool HasRunningItem => RunningItem != null;

	/// <summary>
	/// Gets a value indicating whether a transcript is selected.
	/// </summary>
	public bool HasSelectedItem => SelectedItem != null;
	/// <summary>
	/// Gets a value indicating whether the queue has transcripts.
	/// </summary>
	public bool HasItems => Items.Count > 0;
	/// <summary>
	/// Gets a value indicating whether the selected transcript can move up.
	/// </summary>
	public bool CanSelectedItemMoveUp => SelectedItem != null && (Items.IndexOf(SelectedItem) > 0);
	/// <summary>
	/// Gets a value indicating whether the selected transcript can move down.
	/// </summary>
	public bool CanSelectedItemMoveDown => SelectedItem != null && (Items.IndexOf(SelectedItem) < Items.Count - 1);

	/// <summary>
	/// Gets a value indicating whether the store section is visible. While every transcript is
	/// already enabled (or in any other non-pending state) there is nothing to turn on, so the
	/// store section collapses out of the view.
	/// </summary>
	public bool IsStoreVisible => !AreAllItemsEnabled;

	/// <summary>
	/// Gets a value indicating whether every non-empty transcript is already enabled.
	/// </summary>
	public bool AreAllItemsEnabled => (Items.Count > 0) && Items.All(i => i.Status != ProSyncQueueItemStatus.NotEnabled);
	/// <summary>
	/// Gets a value indicating whether the queue has pending transcripts with no media segments.
	/// </summary>
	public bool HasIneligibleItems => IneligibleItems().Any();

	/// <summary>
	/// Gets a value indicating whether ProSync is running.
	/// </summary>
	public bool IsRunning => SyncQueue.IsRunning;
	/// <summary>
	/// Gets a value indicating whether ProSync is finishing its current transcript.
	/// </summary>
	public bool IsStopPending => SyncQueue.IsStopPending;
	/// <summary>
	/// Gets a value indicating whether ProSync can start.
	/// </summary>
	public bool CanStartSync => !IsRunning && Items.Any(i => (i.Status == ProSyncQueueItemStatus.WaitingToSync) || (i.Status == ProSyncQueueItemStatus.Paused));

	/// <summary>
	/// Gets the number of transcripts stored for activation.
	/// </summary>
	public int PendingActivationCount => PendingItems().Count();

	/// <summary>
	/// Gets the chargeable hours represented by the transcripts stored for activation.
	/// </summary>
	public decimal PendingActivationHours => PendingItems().Select(i => i.ChargeHours).DefaultIfEmpty().Sum();

	/// <summary>
	/// Gets the hour-volume caption shown beside the activation button.
	/// </summary>
	public string PendingActivationHoursCaption
	{
		get
		{
			decimal hours = PendingActivationHours;
			// An empty pending set sums to 0 through DefaultIfEmpty, so both an empty set and a
			// zero total show the placeholder.
			if (hours <= 0) { return "––.––"; }
			// Fractions of at least a hundredth show two decimals, and anything smaller shows as
			// whole hours. For example, 2.5 gives "2.50", 3.004 gives "3" and 2.999 gives "3.00".
			return hours % 1 >= 0.01m ? $"{hours:N2}" : $"{hours:N0}";
		}
	}

	/// <summary>
	/// Gets a value indicating whether any transcripts are stored for activation.
	/// </summary>
	public bool HasPendingActivations => PendingActivationCount > 0;

	/// <summary>
	/// Gets the caption used by the store section header.
	/// </summary>
	public string StoreHeaderCaption
	{
		get
		{
			int count = PendingActivationCount;
			return count switch
			{
				0 => "Enable ProSync",
				1 => "Enable ProSync for 1 Transcript",
				_ => $"Enable ProSync for {count:N0} Transcripts"
			};
		}
	}

	/// <summary>
	/// Gets or sets the available deposition options.
	/// </summary>
	public IReadOnlyArray<RecordOption<Deposition>> AllDepositions
	{
		get { return _allDepositions; }
		set
		{
			if (!Notifier.SetProperty(ref _allDepositions, value)) { return; }
			// The filtered list is rebuilt from the new list with the current filter.
			OnDepositionFilterChanged();
			OnPropertyChanged(nameof(HasDepositions));
			OnPropertyChanged(nameof(AllDepositions));
		}
	}

	/// <summary>
	/// Gets the filtered deposition options.
	/// </summary>
	public IReadOnlyArray<RecordOption<Deposition>> Depositions
	{
		get { return _depositions; }
		set { Notifier.SetProperty(ref _depositions, value); }
	}

	/// <summary>
	/// Gets a value indicating whether deposition options are available.
	/// </summary>
	public bool HasDepositions => AllDepositions?.Count > 0;
	/// <summary>
	/// Gets or sets the deposition filter text.
	/// </summary>
	public string DepositionFilter
	{
		get { return _depositionFilter; }
		set
		{
			if (!Notifier.SetProperty(ref _depositionFilter, value)) { return; }
			OnDepositionFilterChanged();
			OnPropertyChanged(nameof(HasDepositionFilter));
			OnPropertyChanged(nameof(DepositionFilter));
		}
	}

	/// <summary>
	/// Gets a value indicating whether the deposition filter has text.
	/// </summary>
	public bool HasDepositionFilter => !string.IsNullOrEmpty(DepositionFilter);

	/// <summary>
	/// Gets the command parameter used when importing transcripts.
	/// </summary>
	public ImportCommandParameter ImportTranscriptsCommandParameter { get; } = new ImportCommandParameter { Format = OblaRo.IO.Import.ImportFormat.Transcripts };

	async Task TranscriptToolkit_DepositionsChanged(object sender, EventArgs e)
	{
		await TaskHelper.InvokeAndReturnAsTask(() => RefreshDepositions());
	}

	/// <summary>
	/// Removes the selected transcript from the queue.
	/// </summary>
	public void RemoveSelectedItem()
	{
		var selected = SelectedItem;
		if (selected == null) { return; }
		var index = Items.IndexOf(selected);
		if (!SyncQueue.RemoveItem(selected)) { return; }

		// The index is read before removal, because afterwards IndexOf would no longer find the
		// item. The item that slides into the freed slot becomes the selection. If the last item
		// was removed, the new last item is selected, and an empty queue leaves nothing selected.
		// For example, removing index 2 of 4 selects the former index 3, and removing index 3 of 4
		// selects index 2.
		SelectedItem = Items.Skip(index).FirstOrDefault() ?? Items.LastOrDefault();
	}

	/// <summary>
	/// Moves the selected transcript up in the queue.
	/// </summary>
	public void MoveSelectedItemUp()
	{
		var selected = SelectedItem;
		if (selected == null) { return; }
		SyncQueue.MoveItemUp(selected);
		// The selected item does not change when it moves, so the setter's notifications do not
		// fire and the move flags are raised here.
		OnPropertyChanged(nameof(CanSelectedItemMoveUp));
		OnPropertyChanged(nameof(CanSelectedItemMoveDown));
	}

	/// <summary>
	/// Moves the selected transcript down in the queue.
	/// </summary>
	public void MoveSelectedItemDown()
	{
		var selected = SelectedItem;
		if (selected == null) { return; }
		SyncQueue.MoveItemDown(selected);
		OnPropertyChanged(nameof(CanSelectedItemMoveUp));
		OnPropertyChanged(nameof(CanSelectedItemMoveDown));
	}

	/// <summary>
	/// Reloads the queue's saved transcripts and refreshes the list.
	/// </summary>
	public async Task Refresh()
	{
		RefreshDepositions();
		await SyncQueue.RefreshStatuses();
		// Aggregates derive from item statuses, so they are raised only after the statuses have
		// been refreshed.
		UpdateAggregates();
		await StoreModel.Refresh();
	}

	/// <summary>
	/// Loads the saved queue, expands the store if any transcripts still need to be enabled,
	/// and refreshes the store.
	/// </summary>
	protected override void OnViewAppeared()
	{
		base.OnViewAppeared();
		OblaRo.Extensions.TaskExtensions.HandleFaulted(LoadQueue(), LogAspect.DefaultErrorHandling);
	}

	async Task LoadQueue()
	{
		// The queue must be loaded before options are built, because each option's predicate asks
		// SyncQueue.FindItem whether the deposition is already queued.
		await SyncQueue.EnsureLoaded();
		RefreshDepositions();
		UpdateAggregates();
		// This is not awaited, so the store refresh below runs while segments are still being
		// prepared. A fault here is logged and does not fail LoadQueue.
		OblaRo.Extensions.TaskExtensions.HandleFaulted(AutoExpandStore(), LogAspect.DefaultErrorHandling);

		// Each item's status comes from the store, so the store must scan before the queue
		// classifies its transcripts. Otherwise the pane would show them all as failed until
		// a foreground sync finally populates the store.
		await StoreModel.Refresh();
	}

	/// <summary>
	/// Expands the store section while transcripts still need to be enabled for ProSync, so the
	/// operator can see what remains to be done. Does nothing while every transcript is already
	/// enabled, because the section collapses out of the view in that case.
	/// </summary>
	async Task AutoExpandStore()
	{
		// Each item's status comes from its segments' queued transcript state, so that step has to
		// land before the store is allowed to decide that there is anything to enable. Otherwise
		// the store might not be visible yet when it shows up.
		await SettleStatuses();

		// AreAllItemsEnabled is false for an empty queue, so an empty queue also expands the
		// store.
		if (!AreAllItemsEnabled)
		{
			// This only ever expands the section, so a section the operator has collapsed is
			// reopened, never closed.
			IsStoreExpanded = true;
		}
	}

	/// <summary>
	/// Reads transcript state for every queued segment and refreshes each transcript's status, so
	/// that all statuses and the aggregate "all enabled" check are computed from the same data.
	/// </summary>
	async Task SettleStatuses()
	{
		// Items and segments are copied up front, so the queue or a segment list can change during
		// the awaits without disturbing the loop.
		foreach (var segment in Items.ToList().SelectMany(i => i.Segments.ToList()))
		{
			// One failing segment does not stop the rest, and statuses are still refreshed
			// afterwards.
			try { await segment.PrepareSegment(); }
			catch { /* progress states are best-effort */ }
		}

		await SyncQueue.RefreshStatuses();
	}

	/// <summary>
	/// Resets the deposition filter to its empty state.
	/// </summary>
	public void ResetFilters()
	{
		// A null filter restores the full option list.
		DepositionFilter = null;
	}

	/// <summary>
	/// Imports transcripts and adds any new depositions to the queue.
	/// </summary>
	public async Task ImportTranscripts()
	{
		// Capture the depositions that already exist so we can tell which ones the import created.
		var known = TranscriptToolkit.Depositions.Select(d => d.PrimaryKey).ToHashSet();

		var result = await Commands.Import.Execute(ImportTranscriptsCommandParameter);
		// A cancelled or unfinished import queues nothing.
		if (!result.IsCompleted) { return; }

		// The import is committed to the database; this just lets the UI settle before we query
		// it back. The queue fills indirectly, so the pause is a courtesy rather than a signal.
		await Task.Delay(500);
		RefreshDepositions();

		// Every transcript that this import added is queued, in the order it was imported.
		var added = TranscriptToolkit.Depositions
			.Where(d => !known.Contains(d.PrimaryKey))
			.OrderBy(d => d.AutoId)
			.ToList();

		foreach (var deposition in added)
		{
			// Depositions are added one at a time in import order. Each add selects its item, so
			// the last one imported ends up selected.
			await AddDeposition(deposition);
		}
	}

	/// <summary>
	/// Adds a deposition to the queue and selects it.
	/// </summary>
	public async Task AddDeposition(Deposition deposition)
	{
		// A null deposition is ignored without touching aggregates.
		if (deposition == null) { return; }

		var item = await SyncQueue.AddDeposition(deposition);
		// When the queue returns no item, the selection is kept, but aggregates and options are
		// still refreshed.
		if (item != null)
		{
			SelectedItem = item;

			// A pending transcript with media means there is something for the store to enable.
			if (item.Status == ProSyncQueueItemStatus.NotEnabled && item.Segments.Count > 0)
			{
				// The section is only expanded here and is never collapsed.
				IsStoreExpanded = true;
			}
		}

		UpdateAggregates();
		RefreshDepositionOptions();
	}

	void RefreshDepositions()
	{
		IReadOnlyArray<Deposition> depositions = TranscriptToolkit.Depositions;
		// Options are sorted by Id. The predicate marks depositions that already have a queue
		// item.
		AllDepositions = depositions
			.OrderBy(d => d.Id)
			.Select(d => RecordOption.Create(d,
				selectAction: s => OblaRo.Extensions.TaskExtensions.HandleFaulted(AddDeposition(s), LogAspect.DefaultErrorHandling),
				predicate: s => (s != null) && (SyncQueue.FindItem(s) != null)))
			.ToReadOnly();
	}

	void RefreshDepositionOptions()
	{
		RefreshDepositions();
	}

	void OnDepositionFilterChanged()
	{
		// The filter is trimmed, and whitespace-only text shows every option.
		var filter = DepositionFilter?.Trim();
		if (string.IsNullOrWhiteSpace(filter))
		{
			Depositions = AllDepositions;
			return;
		}

		// The match is a case-insensitive substring of the deposition Id. For example, "dep"
		// matches "Smith-DEP-01".
		Depositions = AllDepositions.Where(d => d.Value.Id.Contains(filter, StringComparison.OrdinalIgnoreCase)).ToReadOnly<RecordOption<Deposition>>();
	}

	/// <summary>Notified when the sync queue's overall state changes.</summary>
	void SyncQueue_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
	{
		switch (e.PropertyName)
		{
			case nameof(IProSyncQueueService.IsRunning):
				OnPropertyChanged(nameof(IsRunning));
				OnPropertyChanged(nameof(CanStartSync));
				break;
			case nameof(IProSyncQueueService.IsStopPending):
				OnPropertyChanged(nameof(IsStopPending));
				break;
			case nameof(IProSyncQueueService.RunningItem):
				OnPropertyChanged(nameof(RunningItem));
				OnPropertyChanged(nameof(HasRunningItem));
				break;
		}
	}

	/// <summary>
	/// Starts ProSync.
	/// </summary>
	public Task StartSync()
	{
		return SyncQueue.StartSync();
	}

	/// <summary>
	/// Stops ProSync now.
	/// </summary>
	public Task StopSyncNow()
	{
		return SyncQueue.StopSyncNow();
	}

	/// <summary>
	/// Pauses ProSync now and writes a partial transcript.
	/// </summary>
	public Task PauseSyncNow()
	{
		return SyncQueue.PauseSyncNow();
	}

	/// <summary>
	/// Stops ProSync after the current transcript finishes.
	/// </summary>
	public void StopSyncAfterCurrent()
	{
		SyncQueue.StopSyncAfterCurrent();
	}

	/// <summary>
	/// Notified when the hosted store activates ProSync directly.
	/// </summary>
	void StoreModel_ProSyncActivated(object sender, EventArgs e)
	{
		OblaRo.Extensions.TaskExtensions.HandleFaulted(OnProSyncActivated(), LogAspect.DefaultErrorHandling);
	}

	async Task OnProSyncActivated()
	{
		// Statuses first, so the aggregates raised next reflect the activation.
		await SyncQueue.RefreshStatuses();
		UpdateAggregates();
	}

	void UpdateAggregates()
	{
		OnPropertyChanged(nameof(PendingActivationCount));
		OnPropertyChanged(nameof(PendingActivationHours));
		OnPropertyChanged(nameof(PendingActivationHoursCaption));
		OnPropertyChanged(nameof(HasPendingActivations));
		OnPropertyChanged(nameof(StoreHeaderCaption));
		OnPropertyChanged(nameof(SegmentCount));
		OnPropertyChanged(nameof(CanStartSync));
		OnPropertyChanged(nameof(HasItems));
		OnPropertyChanged(nameof(IsStoreVisible));
		OnPropertyChanged(nameof(AreAllItemsEnabled));
		OnPropertyChanged(nameof(HasIneligibleItems));
	}

	/// <summary>Notified when the queue adds or removes items.</summary>
	void Items_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
	{
		UpdateAggregates();
		// The store's activation set is rebuilt from the current pending items whenever membership
		// changes.
		StoreModel.UpdateActivationSet();
		// The options are rebuilt so each option's queued check runs against the new membership.
		RefreshDepositionOptions();
		// Adds, removes and reorders shift indices, so the move flags must be re-evaluated.
		OnPropertyChanged(nameof(CanSelectedItemMoveUp));
		OnPropertyChanged(nameof(CanSelectedItemMoveDown));
	}

	/// <summary>Notified when a queue item gains content.</summary>
	void SyncQueue_ItemMediaAdded(object sender, System.EventArgs e)
	{
		// An item going from empty to having content means the store section has something to enable.
		IsStoreExpanded = true;
	}

	/// <summary>Notified when any queue item changes.</summary>
	void SyncQueue_ItemChanged(object sender, System.EventArgs e)
	{
		UpdateAggregates();
		StoreModel.UpdateActivationSet();

		// The store reflects the selected transcript, so refresh it whenever that transcript changes.
		if (sender == SelectedItem)
		{
			OblaRo.Extensions.TaskExtensions.HandleFaulted(StoreModel.Refresh(), LogAspect.DefaultErrorHandling);
		}
	}

	/// <summary>
	/// Gets the currently selected deposition.
	/// </summary>
	public Deposition SelectedDeposition => SelectedItem?.Deposition;

	bool IProSyncStoreHost.IsWalletOnly => false;

	/// <summary>
	/// Gets or sets whether the ProSync settings surface is visible, overriding the default
	/// visibility rule otherwise used to determine whether the ProSync settings should be displayed or not.
	/// If <see langword="null"/>, overrides are ignored. <para/>
	/// false to hide ProSync settings despite other logic that otherwise would indicate they should be shown. <br/>
	/// true to show ProSync settings despite other logic that otherwise would indicate they should be hidden. <br/>
	/// null or unset to let program logic determine whether ProSync settings should be shown or not.
	/// </summary>
	public bool? IsProSyncStoreVisibleOverride
	{
		get => _isProSyncStoreVisibleOverride;
		set => Notifier.SetProperty(ref _isProSyncStoreVisibleOverride, value);
	}

	/// <summary>
	/// Gets activation requests for every transcript stored for activation.
	/// </summary>
	public IReadOnlyList<ProSyncActivationRequest> GetActivationRequests()
	{
		return PendingItems().Select(i => new ProSyncActivationRequest(i.Deposition, i.GetStrictDuration())).ToList();
	}

	/// <summary>
	/// Gets the combined segment count across transcripts stored for activation.
	/// </summary>
	public int SegmentCount => PendingItems().Sum(i => i.Segments.Count);

	/// <summary>
	/// Persists every pending queue item ahead of ProSync activation and returns the activation
	/// requests to submit. Items with no media segments are left out because ProSync can do
	/// nothing with them, once the operator has confirmed that.
	/// </summary>
	public async Task<IReadOnlyList<ProSyncActivationRequest>> SaveForActivation()
	{
		// Cancelling the confirmation returns an empty list before anything is saved.
		if (!await ConfirmLeavingOutIneligibleItems()) { return Array.Empty<ProSyncActivationRequest>(); }

		var requests = new List<ProSyncActivationRequest>();
		// PendingItems filters on Status lazily. Saving or marking an item failed can change its
		// status, so the set is fixed before the loop.
		foreach (var item in PendingItems().ToList())
		{
			try { await item.Save(); }
			catch (Exception ex)
			{
				Log.Handle(ex, LogAspect.TranscriptHandling);
				item.SetActivationFailed("Could not save the transcript");
				// An item that fails to save is marked failed and gets no request, and the loop
				// moves on to the next item.
				continue;
			}

			var duration = item.GetStrictDuration();
			// A saved item with no positive strict duration still stays saved, but no request is
			// made for it.
			if (duration > TimeSpan.Zero) { requests.Add(new ProSyncActivationRequest(item.Deposition, duration)); }
		}

		return requests;
	}

	/// <summary>
	/// Applies the results of a ProSync activation back onto the queue's own items, so the
	/// queue and the store agree about which transcripts are now enabled.
	/// </summary>
	public async Task ReportActivationResults(IReadOnlyList<ProSyncActivationResult> results)
	{
		foreach (var result in results)
		{
			var item = Items.FirstOrDefault(i => i.Deposition == result.Deposition);
			// Results for depositions that no longer have a queue item are ignored.
			if (item == null) { continue; }

			// Success re-reads the item's status. Failure marks the item with the result message,
			// or with a fixed text when there is none.
			if (result.Succeeded) { await item.RefreshStatus(); }
			else { item.SetActivationFailed(result.Message ?? "Activation failed"); }
		}

		// Aggregates are raised once after all results are applied, not once per item.
		UpdateAggregates();
	}

	async Task<bool> ConfirmLeavingOutIneligibleItems()
	{
		var unqueued = IneligibleItems().Select(i => i.Deposition.Id).ToList();
		// With no ineligible items, no dialog is shown and activation proceeds.
		if (unqueued.Count == 0) { return true; }

		string message = "The following transcripts will not be enabled for ProSync because they have no media segments assigned:"
			+ Str.Nl2 + unqueued.Join(Str.Nl) + Str.Nl2
			+ "Do you want to continue, and enable the rest of the transcripts in the queue?";

		var dialog = NavigationService.CreateMessageDialog();
		dialog.Icon = MessageBoxIcon.QuestionMark;
		dialog.ButtonOrder = MessageBoxButtonOrder.NoYes;
		dialog.Configure(message, "Enable ProSync", "Continue", "Cancel");
		// Anything but Yes cancels, including dismissing the dialog.
		return (await dialog.ShowDialog() == DialogResult.Yes);
	}

	IEnumerable<IProSyncQueueItemViewModel> PendingItems()
	{
		// Items need positive charge hours to count as pending. Ineligible items need zero or
		// fewer, so no item is ever in both sets. A pending zero-hour item whose segments are all
		// valid is in neither set, so it is neither charged nor reported in the confirmation.
		return Items.Where(i => (i.Status == ProSyncQueueItemStatus.NotEnabled) && (i.ChargeHours > 0));
	}

	IEnumerable<IProSyncQueueItemViewModel> IneligibleItems()
	{
		return Items.Where(i => (i.Status == ProSyncQueueItemStatus.NotEnabled)
			&& (i.ChargeHours <= 0)
			&& ((i.Segments.Count == 0) || i.Segments.Any(s => (s.Info != null) && !s.IsDurationValid)));
	}

	/// <summary>
	/// Closes the view model and detaches its event subscriptions.
	/// </summary>
	protected override Task OnClosing(object parameter)
	{
		// The services outlive this per-dependency instance. Handlers left attached would keep it
		// reachable and reacting to queue changes after close.
		TranscriptToolkit.DepositionsChanged -= TranscriptToolkit_DepositionsChanged;
		StoreModel.ProSyncActivated -= StoreModel_ProSyncActivated;
		SyncQueue.PropertyChanged -= SyncQueue_PropertyChanged;
		SyncQueue.ItemChanged -= SyncQueue_ItemChanged;
		SyncQueue.ItemMediaAdded -= SyncQueue_ItemMediaAdded;
		Items.CollectionChanged -= Items_CollectionChanged;
		return base.OnClosing(parameter);
	}
}
