/*
 * Base class for media sidebars. A sidebar shows either all root records or a specific set loaded
 * through Reload, and ShowAllRecords records which mode is active. On a refreshing case close in
 * the specific mode, it saves the primary keys of the current root items and the case id. On the
 * next open of the same case it reads those records again and reloads them. While the view is
 * shown, the sidebar is registered with the media bar.
 */
using OblaRo.Collections;
using OblaRo.Commands;
using OblaRo.Data;
using OblaRo.Extensions;
using OblaRo.Messaging;
using OblaRo.Models;
using OblaRo.Services;
using OblaRo.Settings;
using OblaRo.Threading;
using Task = System.Threading.Tasks.Task;

namespace OblaRo.ViewModels.MediaTrees;

public abstract class MediaSidebarViewModelBase<TRoot>
	: MediaTreeViewModelBase<TRoot>, IMediaSidebarViewModel
	where TRoot : class, ICaseRecord
{
	/// <summary>
	/// This is true from construction onward. It becomes false only through a Reload call with
	/// showAllRecords false, and it is reset on a non-refreshing case close.
	/// </summary>
	public bool ShowAllRecords { get; private set; }

	private string _addCaption = "Add";
	public string AddCaption
	{
		get => _addCaption;
		set => Notifier.SetProperty(ref _addCaption, value);
	}

	private bool _canAdd;
	public bool CanAdd
	{
		get => _canAdd;
		set => Notifier.SetProperty(ref _canAdd, value);
	}

	private bool _isAddEnabled = true;
	public bool IsAddEnabled
	{
		get => _isAddEnabled;
		set => Notifier.SetProperty(ref _isAddEnabled, value);
	}

	public override bool IsInputFocusable => true;

	private string? _previousCaseId;
	private IReadOnlyArray<int>? _previousRootKeys;

	protected MediaSidebarViewModelBase(
		MediaTreeSettings settings,
		Func<MediaTreeSettings, IMediaTreeContext<TRoot>> contextFactory)
		: this(contextFactory.Invoke(settings))
	{

	}

	protected MediaSidebarViewModelBase(IMediaTreeContext<TRoot> context)
		: base(context)
	{
		ShowAllRecords = true;
	}

	/// <summary>
	/// OnAdd is started without awaiting it. Only exceptions thrown before its first await reach
	/// this catch and are logged.
	/// </summary>
	public void HandleAddClick()
	{
		try
		{
			_ = OnAdd();
		}
		catch (Exception ex)
		{
			Log.Handle(ex);
		}
	}

	protected override Task OnRootRecordsInserted(IReadOnlyArray<IRecord> records)
	{
		if (ShowAllRecords)
			return base.OnRootRecordsInserted(records);

		// Do nothing, incoming records are ok
		// but cannot be added to query set
		return Task.CompletedTask;
	}

	/// <summary>
	/// ShowAllRecords is set before loading so that insert handling already follows the new mode. A
	/// single record is expanded unless the caller asks otherwise. Cancellation of the load is
	/// swallowed.
	/// </summary>
	public virtual async Task Reload(
		IReadOnlyArray<ICaseRecord> records,
		bool showAllRecords = false,
		bool doNotExpandSingle = false)
	{
		try
		{
			ShowAllRecords = showAllRecords;
			if (records.Count == 1 && !doNotExpandSingle)
				ViewModelContext.SetExpandedState(records, true);

			using var token = ViewModelContext.LoadOp.CreateToken();
			await token.Run(s => TreeItems.SetItems(records, s));
		}
		catch (OperationCanceledException) { }
	}

	protected virtual Task OnAdd() => Task.CompletedTask;

	protected override async Task OnCaseClosed(CaseClosedMessage msg)
	{
		if (msg.IsRefreshing && !ShowAllRecords)
		{
			// The keys of the items that have a primary key are kept so the same subset can be
			// restored after reopening.
			_previousRootKeys = TreeItems
				.Select(t => ((IRecord)t.Item)?.PrimaryKey)
				.WhereHasValue()
				.ToReadOnly();

			_previousCaseId = msg.Case.Id;
		}
		else
		{
			ShowAllRecords = true;
			_previousRootKeys = null;
			_previousCaseId = null;
		}

		await base.OnCaseClosed(msg);
	}

	protected override async Task OnCaseOpened(CaseOpenedMessage msg)
	{
		await base.OnCaseOpened(msg);

		var rootKeys = _previousRootKeys;
		// In the specific mode, the sidebar is left as the base open handler made it when no keys
		// were saved or a different case was opened. In the show-all mode, it always reloads all
		// records.
		if (!ShowAllRecords &&
			(rootKeys == null || rootKeys.Count == 0 || _previousCaseId != msg.Case.Id))
		{
			return;
		}

		if (!ViewModelContext.Case.TryHold(out var caseContext))
			return;

		using (caseContext)
		{
			IRecordRange? range = null;
			if (!ShowAllRecords && rootKeys != null)
			{
				// The range limits the read to the saved keys. With a null range, the read is not
				// narrowed by key.
				range = new RecordRange(
					new PrimaryKeyInFilter(rootKeys.ToArray()));
			}

			var records = (await caseContext.Repository.Read(r => r.Select(TreeRoot.RecordSource, range)))
				.ToReadOnly<ICaseRecord>();

			await Reload(records, ShowAllRecords);
		}
	}

	protected override void OnViewAppeared()
	{
		base.OnViewAppeared();

		NavigationService.MediaBar.Sidebars.Add(this);
		IsOpened = true;
	}

	/// <summary>
	/// Teardown runs in the reverse order of OnViewAppeared.
	/// </summary>
	protected override void OnViewDisappearing()
	{
		IsOpened = false;
		NavigationService.MediaBar.Sidebars.Remove(this);

		base.OnViewDisappearing();
	}
}
