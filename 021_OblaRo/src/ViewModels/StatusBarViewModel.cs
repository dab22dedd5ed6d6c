/*
 * Backs the status bar as a singleton view model that turns several independent feeds into
 * bindable properties. Messenger messages drive notifications, other users' activity in the shared
 * case, the busy and unavailable states of the case database, and presentation mode transitions. A
 * repeating timer re-polls user activity as a backstop. Background work from the work list is
 * mirrored into WorkWithResults by UpdateTaskStatus, driven by count changes only while the view
 * is shown. An optional local MCP server follows its feature grant, and an optional page-words
 * service combines with tool settings to drive the Snap indicator.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using OblaRo.Collections;
using OblaRo.Commands.Presentation;
using OblaRo.Data;
using OblaRo.Extensions;
using OblaRo.Messaging;
using OblaRo.Models;
using OblaRo.Services;
using OblaRo.ViewModels.Presentation;
using OblaRo.Threading;
using Humanizer;
using OblaRo.Logging;
using OblaRo.Plugins.Remote;
using OblaRo.Presentation.Interaction.HighlightSnap;

namespace OblaRo.ViewModels
{
	[ServiceRegistration(CreationPolicy.Singleton, typeof(IStatusBarViewModel))]
	public class StatusBarViewModel : ViewModelBase, IStatusBarViewModel
	{
		/// <summary>
		/// Polls user activity on a repeating interval, and its Enabled flag also serves as the
		/// gate that keeps RefreshUserActivity from running twice at once.
		/// </summary>
		private readonly System.Timers.Timer _activityTimer;
		private readonly Func<INotificationViewModel> _workStatusFactory;
		private string _workStatusCaption;
		private bool _hasMultipleWork;
		private bool _hasActiveWork;
		private bool _hasWorkWithResults;
		private PresentationMode _previousPresentationMode;
		private PresentationMode _currentPresentationMode;
		private bool _hasUnreadNotifications;
		private string _showNotificationsCaption;
		private bool _hasNotifications;
		private INotificationViewModel _lastActiveWork;
		private int _unreadCount;
		private bool _hasOtherUserActivity;
		private User _currentUser;
		private string _userActivityCaption;
		/// <summary>
		/// Time of the last busy message; RefreshUserActivity clears IsDatabaseBusy once this is
		/// older than the polling interval.
		/// </summary>
		private DateTime? _lastBusyNotification;
		/// <summary>
		/// Latch so an unreachable case is logged once as a warning and once as recovered, not on
		/// every failed poll.
		/// </summary>
		private bool _isUserActivityUnavailable;
		private bool _isDatabaseBusy;
		private bool _isCaseUnavailable;
		private string _caseUnavailableCaption;
		private string _caseUnavailableDetail;
		private bool _isNotificationPanelOpen;
		// The local MCP extension server. Lazy so it is created on first use; it is stopped the
		// moment the MCP extension feature is no longer granted.
		private readonly Lazy<IPluginRemoteServer> _remoteServer;
		/// <summary>
		/// Keeps SyncRemoteServer from attaching HandleRemoteServerChanged more than once when the
		/// feature is granted repeatedly.
		/// </summary>
		private bool _isRemoteServerSubscribed;
		private bool _isMcpClientAttached;
		private string _mcpClientToolTip;
		// Drives the "Snap" indicator: whether the active page has readable text for the tarp
		// to snap to.
		private readonly IPageWordsService _pageWords;
		/// <summary>
		/// Last status from the page-words service; it stays at its default until the first Changed
		/// event arrives.
		/// </summary>
		private PageWordsStatus _latestPageWords;
		private HighlightSnapIndicator _snapIndicator = HighlightSnapIndicator.Hidden;

		/// <summary>
		/// New notifications are appended, so the newest is last; TopNotification reads from the
		/// end.
		/// </summary>
		protected ObservableList<Messaging.NotificationMessage> NotificationsInternal { get; } = new ObservableList<Messaging.NotificationMessage>();
		/// <summary>
		/// Ordered by UpdateTaskStatus: running long-running work first, then finished work with
		/// errors or results, each group newest first.
		/// </summary>
		public ObservableCollection<INotificationViewModel> WorkWithResults { get; } = new ObservableCollection<INotificationViewModel>();
		public ObservableList<UserActivityViewModel> OtherUserActivity { get; } = new ObservableList<UserActivityViewModel>();

		public IWorkList WorkList { get; }

		public StatusBarViewModel(Func<INotificationViewModel> workStatusFactory, IKeyHookService keyHookService, IWorkList workList, IViewModelContext viewModelContext, Lazy<IPluginRemoteServer> remoteServer = null, IPageWordsService pageWords = null) : base(viewModelContext)
		{
			_workStatusFactory = workStatusFactory;
			KeyHookService = keyHookService;
			WorkList = workList;
			_remoteServer = remoteServer;
			// Only watch (and start, if already granted) when a server was supplied; a device
			// revocation then stops the listener. With the feature off, no port is ever bound.
			if (remoteServer != null && Globals.CanGrantFeature_Extensions_Mcp)
			{
				Globals.StaticPropertyChanged += HandleGlobalsPropertyChanged;
				SyncRemoteServer();
			}

			// Watch the active page's text so the "Snap" indicator tracks both which tool is chosen
			// and whether that page has anything readable to snap to.
			_pageWords = pageWords;
			if (pageWords != null)
			{
				pageWords.Changed += HandlePageWordsChanged;
				var toolSettings = OblaRoContext.AppSettings.Presentation.ToolSettings;
				toolSettings.PropertyChanged += HandleToolSettingsChanged;
				toolSettings.HighlightSettings.PropertyChanged += HandleToolSettingsChanged;
				// Subscribes to the global flags only when the MCP branch above did not, so
				// HandleGlobalsPropertyChanged is attached exactly once.
				if (remoteServer == null || !Globals.CanGrantFeature_Extensions_Mcp)
				{
					Globals.StaticPropertyChanged += HandleGlobalsPropertyChanged;
				}
				RefreshSnapIndicator();
			}

			_activityTimer = new System.Timers.Timer();
			_activityTimer.Elapsed += HandleActivityIntervalElapsed;
			_activityTimer.Interval = Constants.CaseDatabasePollingIntervalDefault.TotalMilliseconds;
			_activityTimer.AutoReset = true;
			// With AutoReset on, Elapsed fires on every interval until RefreshUserActivity
			// disables the timer for the duration of a pass.
			_activityTimer.Enabled = true;

			((IViewModel)this).SetViewSynchronizationEnabled(OtherUserActivity, true);
			((IViewModel)this).SetViewSynchronizationEnabled(Notifications, true);

			// Each registration routes one message type to its handler below; the case messages
			// reset or update activity, busy and availability state.
			OblaRoContext.AppMessenger.Register<Messaging.NotificationMessage>(this, HandleNotificationMessage);
			OblaRoContext.AppMessenger.Register<UserActivityMessage>(this, HandleRecordSourceActivityChanged);
			OblaRoContext.AppMessenger.Register<CaseClosedMessage>(this, HandleCaseClosedMessage);
			OblaRoContext.AppMessenger.Register<CaseOpenedMessage>(this, HandleCaseOpenedMessage);
			OblaRoContext.AppMessenger.Register<CaseDatabaseBusyMessage>(this, HandleCaseBusyMessage);
			OblaRoContext.AppMessenger.Register<CaseUnavailableMessage>(this, HandleCaseUnavailableMessage);
			OblaRoContext.AppMessenger.Register<CaseAvailableMessage>(this, HandleCaseAvailableMessage);
			OblaRoContext.AppMessenger.Register<PresentationModeChangedMessage>(this, HandlePresentationModeChanged);
		}

		public void ClearNotifications()
		{
			// OnMessagesChanged then finds nothing to trim and only raises HasNotification and
			// TopNotification, which both turn empty.
			NotificationsInternal.Clear();
			OnMessagesChanged();
		}

		public void MarkNotificationsRead()
		{
			foreach (var workStatus in WorkWithResults)
			{
				workStatus.MarkAsRead();
			}

			// UnreadCount keeps its value until the next UpdateTaskStatus recomputes it from the
			// work items' IsRead.
			HasUnreadNotifications = false;
		}

		public void UpdateTaskStatus()
		{
			// Runs the whole reconciliation on the main thread dispatcher because it mutates a
			// bound ObservableCollection; a fault is logged under the threading aspect.
			OblaRo.Extensions.TaskExtensions.HandleFaulted(OblaRoContext.MainThreadDispatcher.InvokeAsyncChecked(() =>
			{
				var allWork = WorkList.GetWork(true, true);
				// Only running items flagged as long-running count as active work; short-running
				// items never appear in the bar.
				var currentWork = allWork.Where(t => t.IsRunning && t.ExecutionHint.HasFlag(ExecutionHint.IsLongRunning)).ToReadOnly();
				var newWorkWithResult = allWork.Where(t => !t.IsRunning && (t.HasErrors || t.HasResults));
				var updatedWorkWithResults = currentWork.OrderByDescending(l => l.SortTime)
					.Concat(
							newWorkWithResult.OrderByDescending(u => u.SortTime)
							).ToReadOnly();
				IReadOnlyArray<INotificationViewModel> removedWorkStatus = ReadOnlyArray<INotificationViewModel>.Empty;
				try
				{
					// No work left: every existing status is queued for removal below.
					if (updatedWorkWithResults.Count == 0)
					{
						removedWorkStatus = WorkWithResults.ToReadOnly();
					}
					else
					{
						// First fill: one status per work item, created in the already sorted
						// order.
						if (updatedWorkWithResults.Count > 0 && WorkWithResults.Count == 0)
						{
							foreach (var work in updatedWorkWithResults)
							{
								var status = _workStatusFactory();
								status.Work = work;
								WorkWithResults.Add(status);
							}
						}
						else
						{
							// Rebuild membership when the counts differ, or when a single entry
							// points at different work. New statuses are inserted at the front in
							// updated order; for example, existing [A] and updated [B, A] gives
							// [B, A].
							if (updatedWorkWithResults.Count != WorkWithResults.Count || (WorkWithResults.Count == 1 && updatedWorkWithResults.Count == 1 && updatedWorkWithResults[0] != WorkWithResults[0].Work))
							{
								removedWorkStatus = WorkWithResults.Where(v => !updatedWorkWithResults.Contains(v.Work)).ToReadOnly();
								var insertAt = 0;
								foreach (var work in updatedWorkWithResults)
								{
									if (!WorkWithResults.Any(s => s.Work == work))
									{
										var status = _workStatusFactory();
										status.Work = work;
										WorkWithResults.Insert(insertAt++, status);
									}
								}
							}

							// Reorders entries in place to match the updated order. Existing [A,
							// B] with updated [B, A]: at index 0, B is moved ahead of A, and index
							// 1 then matches. The loop stops at the first work item that has no
							// status.
							for (int i = 0; i < updatedWorkWithResults.Count && i < WorkWithResults.Count; i++)
							{
								if (updatedWorkWithResults[i] != WorkWithResults[i].Work)
								{
									var item = WorkWithResults.FirstOrDefault(x => x.Work == updatedWorkWithResults[i]);
									if (item is null)
									{
										break;
									}
									WorkWithResults.Remove(item);
									WorkWithResults.Insert(i, item);
								}
							}
						}
					}

					if (removedWorkStatus.Any())
					{
						// Marked as removed before leaving the collection, so holders of the
						// status can tell it has been dropped.
						foreach (var status in removedWorkStatus)
						{
							status.IsRemoved = true;
							WorkWithResults.Remove(status);
						}
					}

					// The newest running long-running item is shown as the active work; its status
					// is reused from the list when present, otherwise a fresh one is made.
					var activeWork = currentWork.FirstOrDefault();

					if (activeWork is object && activeWork != LastActiveWork?.Work)
					{
						var activeWorkModel = WorkWithResults.FirstOrDefault(y => y.Work == activeWork);
						if (activeWorkModel is null)
						{
							activeWorkModel = _workStatusFactory();
							activeWorkModel.Work = activeWork;
						}
						LastActiveWork = activeWorkModel;
					}
					else if (currentWork.Count == 0)
					{
						// Cleared only when nothing is running; an unchanged active item keeps its
						// existing status object.
						LastActiveWork = null;
					}

					UnreadCount = WorkWithResults.Count(@as => @as.IsRead == false);
				}
				finally
				{
					// In finally, so flags and caption follow currentWork and the collection even
					// if reconciliation throws midway.
					HasNotifications = WorkWithResults.Count > 0;
					HasActiveWork = currentWork.Count > 0;
					HasMultipleWork = currentWork.Count > 1;
					HasUnreadNotifications = UnreadCount > 0;
					HasWorkWithResults = WorkWithResults.Count > 0;

					string caption = "";
					if (currentWork.Count > 0)
					{
						string verbTenseIsAre = currentWork.Count == 1 ? "is" : "are";
						// Humanizer pluralises the noun: a count of 2 gives "2 background tasks
						// are running.", a count of 1 gives "1 background task is running."
						caption = $"{"background task".ToQuantity(currentWork.Count)} {verbTenseIsAre} running.";
					}
					else
					{
						caption = $"No background tasks are currently running.";
					}
					ShowNotificationsCaption = caption;
				}
			}), LogAspect.Threading);
		}

		protected override void OnViewAppeared()
		{
			base.OnViewAppeared();

			// Work-count changes update the bar only while the view is shown; the handler is
			// removed on disappear.
			WorkList.WorkCountChanged += HandleActiveWorkCountChanged;
		}

		protected override void OnViewDisappeared()
		{
			WorkList.WorkCountChanged -= HandleActiveWorkCountChanged;
			base.OnViewDisappeared();
		}

		private void OnMessagesChanged()
		{
			// Runs on the thread pool, holding the list's lock, with change notifications
			// suspended while items are replaced.
			TaskHelper.InvokeOnThreadPool(() =>
			{
				using (NotificationsInternal.BeginNotifySuspensionScope(false))
				using (var l = TimedLocker.Lock(NotificationsInternal.SyncRoot))
				{
					var all = NotificationsInternal.ReadOnly;
					var lastIndex = all.Count - 1;
					// Trims only the expired run at the tail. For [a live, b expired, c expired],
					// lastIndex ends at 0 and only [a] is kept; an expired item below a live one
					// stays until everything above it has expired.
					for (int i = lastIndex; i >= 0; i--)
					{
						if (!all[i].IsExpired)
							break;
						lastIndex = i - 1;
					}

					if (lastIndex < (all.Count - 1))
					{
						var length = lastIndex + 1;
						var active = new Messaging.NotificationMessage[length];
						NotificationsInternal.CopyTo(active, 0, length);
						NotificationsInternal.SetItems(active.ToReadOnly());
					}
				}
				// Raised after the trim so bindings read the new last item.
				this.OnPropertyChanged(nameof(HasNotification));
				this.OnPropertyChanged(nameof(TopNotification));
			});
		}

		private async Task RefreshUserActivity(IReadOnlyArray<RecordSourceActivity> activity)
		{
			// A pass already in progress has disabled the timer, so overlapping timer ticks and
			// activity messages are dropped rather than queued.
			if (_activityTimer.Enabled == false)
				return;

			try
			{
				_activityTimer.Enabled = false;
				// Without a held case there is no one to show, so the list is emptied; the early
				// return still re-enables the timer in finally.
				if (!ViewModelContext.Case.TryHold(out var caseContext))
				{
					OtherUserActivity.Clear();
					OnOtherUserActivityChanged();
					return;
				}

				using (caseContext)
				{
					var now = DateTime.Now;
					var sinceLast = _lastBusyNotification.HasValue ? (now - _lastBusyNotification.Value) : (TimeSpan?)null;
					// A lifted comparison with a null sinceLast is false, so the busy flag is only
					// cleared after a recorded busy message has aged past the polling interval.
					if (sinceLast > Constants.CaseDatabasePollingIntervalDefault)
						IsDatabaseBusy = false;

					var user = caseContext.User;
					DateTime expiration = DateTime.Now - AppSettings.General.SharedCaseActivityNofifyThreshold;
					// Earlier entries still inside the freshness window and not reported again in
					// this batch; they are candidates to carry over.
					var currentUsers = OtherUserActivity.ReadOnly
						.Where(u => u.Time > expiration && !activity.Any(a => a.UserId == u.User.AutoId))
						.ToReadOnly();

					IReadOnlyArray<User> allUsers;

					using (var repo = await caseContext.Repository.OpenRead(true))
					{
						allUsers = await repo.Select<User>();
					}

					var newUsers = new List<UserActivityViewModel>();

					// Activity for a user id not found in the User table is skipped.
					foreach (var a in activity)
					{
						var u = allUsers.Where(i => i.AutoId == a.UserId).FirstOrDefault();
						if (u is object)
						{
							var vm = new UserActivityViewModel(u, a.Operation, a.Time, ViewModelContext);
							newUsers.Add(vm);
						}
					}

					// Previous write entries not superseded by this batch are kept, so a recent
					// write still shows even without new activity.
					var usersThatHadWriteActivity = currentUsers.Where(c => c.IsWrite && newUsers.Any(n => n.User.AutoId == c.User.AutoId) == false);
					newUsers.AddRange(usersThatHadWriteActivity);

					// Users whose stored LastTime falls inside the window appear as Select
					// activity, which covers users seen only through the database.
					var usersWithRecentActivity = allUsers
						.Where(u => u.LastTime > expiration && !newUsers.Any(a => a.User.AutoId == u.AutoId))
						.Select(u => new UserActivityViewModel(u, RecordSourceOperation.Select, u.LastTime.Value, ViewModelContext))
						.ToReadOnly();
					newUsers.AddRange(usersWithRecentActivity);

					var usersThatArentNew = currentUsers.Where(c => !newUsers.Any(n => n.User.AutoId == c.User.AutoId));
					newUsers.AddRange(usersThatArentNew);

					// The signed-in user is never listed among the others; ActiveUserCount adds
					// them back as one.
					newUsers.RemoveAll(u => u.User.AutoId == user?.AutoId);

					newUsers.Sort(CompareUserActivity);

					foreach (var u in newUsers)
					{
						u.RaiseFriendlyTimePropertyChanged();
					}

					// Replaces the whole list at once, sorted newest first, with friendly times
					// refreshed.
					OtherUserActivity.SetItems(newUsers.AsReadOnlyArray());
					OnOtherUserActivityChanged();
				}
			}
			catch (DatabaseBusyException)
			{
				// The next poll will have another go.
			}
			catch (Exception ex) when (ex is DatabaseException or System.IO.IOException)
			{
				// The case database is briefly unreachable (a server restart in a shared case): skip
				// this poll; the next one sees the case again. "available again" is logged below.
				if (!_isUserActivityUnavailable)
				{
					_isUserActivityUnavailable = true;
					Log.Warning("User activity could not be read from the case; the status bar will keep trying.", LogAspect.Database, ex.ToString());
				}
				// Returns before the recovery log below, so the latch stays set until a later pass
				// succeeds.
				return;
			}
			finally
			{
				_activityTimer.Enabled = true;
			}

			// The activity poll reaches the database, so a successful pass marks the case reachable again.
			if (_isUserActivityUnavailable)
			{
				_isUserActivityUnavailable = false;
				Log.Info("User activity can be read from the case again.", LogAspect.Database);
			}
		}

		private static int CompareUserActivity(UserActivityViewModel x, UserActivityViewModel y)
		{
			// Negated so the sort runs in descending time order, putting the most recent activity
			// first.
			return -Comparer<DateTime>.Default.Compare(x.Time, y.Time);
		}

		private void OnOtherUserActivityChanged()
		{
			var numOthers = OtherUserActivity.Count;
			// Counts the current user in: two other users gives "This case is being used by 3
			// people, including you".
			var num = numOthers + 1;
			if (num > 1)
				UserActivityCaption = $"This case is being used by {num} people, including you";
			else
				UserActivityCaption = $"You are the only person using this case";
			HasOtherUserActivity = numOthers > 0;
			OnPropertyChanged(nameof(ActiveUserCount));
		}

		private void HandleMessageExpired(object sender, EventArgs e)
		{
			((Messaging.NotificationMessage)sender).Expired -= HandleMessageExpired;
			OnMessagesChanged();
		}

		private void HandleActiveWorkCountChanged(object sender, EventArgs e)
		{
			UpdateTaskStatus();
		}

		private Task HandlePresentationModeChanged(object a, PresentationModeChangedMessage msg, CancellationToken t)
		{
			CurrentPresentationMode = msg.CurrentMode;
			return Task.CompletedTask;
		}

		private void HandleNotificationMessage(object a, Messaging.NotificationMessage notification)
		{
			Guard.IsNotNull(notification);

			// A notification that arrives already expired is dropped and never subscribed to.
			if (notification.IsExpired)
				return;

			// The expiry handler is attached before the item is added, so an expiry right after
			// adding still triggers a trim.
			notification.Expired += HandleMessageExpired;
			NotificationsInternal.Add(notification);
			OnMessagesChanged();
		}

		private void HandleRecordSourceActivityChanged(object a, UserActivityMessage msg)
		{
			RefreshUserActivity(msg.Activity).HandleFaulted(LogAspect.Threading);
		}

		private void HandleActivityIntervalElapsed(object sender, ElapsedEventArgs e)
		{
			// Backstop: refresh presence on a timer even without activity messages, so a user
			// whose session lapsed without signing out (beyond the freshness window) is pruned.
			RefreshUserActivity(ReadOnlyArray<RecordSourceActivity>.Empty).HandleFaulted(LogAspect.Threading);
		}

		private Task HandleCaseClosedMessage(object sender, CaseClosedMessage message, CancellationToken token)
		{
			return TaskHelper.InvokeAndReturnAsTask(() =>
			{
				// Closing the case resets presence, user, busy, latch and unavailable state so
				// nothing carries over to the next case.
				OtherUserActivity.Clear();
				OnOtherUserActivityChanged();
				CurrentUser = null;
				IsDatabaseBusy = false;
				_isUserActivityUnavailable = false;
				ClearCaseUnavailable();
			});
		}

		private Task HandleCaseOpenedMessage(object sender, CaseOpenedMessage message, CancellationToken token)
		{
			return TaskHelper.InvokeAndReturnAsTask(() =>
			{
				OtherUserActivity.Clear();
				OnOtherUserActivityChanged();
				// CurrentUser is set only when the case can be held; otherwise only the activity
				// list is reset.
				if (!ViewModelContext.Case.TryHold(out var caseContext))
				{
					return;
				}
				using (caseContext)
				{
					CurrentUser = caseContext.User;
					IsDatabaseBusy = false;
					ClearCaseUnavailable();
				}
			});
		}

		private void HandleCaseBusyMessage(object sender, CaseDatabaseBusyMessage message)
		{
			// Records when the database last reported busy so a later poll can clear the flag
			// after a quiet interval.
			_lastBusyNotification = DateTime.Now;
			IsDatabaseBusy = true;
		}

		public string WorkStatusCaption
		{
			get => _workStatusCaption;
			set
			{
				if (Notifier.SetProperty(ref _workStatusCaption, value))
				{
					OnPropertyChanged(nameof(WorkStatusCaption));
				}
			}
		}

		public bool HasMultipleWork
		{
			get => _hasMultipleWork;
			set => Notifier.SetProperty(ref _hasMultipleWork, value);
		}

		public bool HasActiveWork
		{
			get => _hasActiveWork;
			set => Notifier.SetProperty(ref _hasActiveWork, value);
		}

		public bool HasWorkWithResults
		{
			get => _hasWorkWithResults;
			set => Notifier.SetProperty(ref _hasWorkWithResults, value);
		}

		public int UnreadCount
		{
			get => _unreadCount;
			set => Notifier.SetProperty(ref _unreadCount, value);
		}

		public PresentationMode CurrentPresentationMode
		{
			get => _currentPresentationMode;
			private set
			{
				// The out parameter gives the mode being replaced, which becomes
				// PreviousPresentationMode so the Did properties below can describe the
				// transition.
				if (Notifier.SetProperty(ref _currentPresentationMode, value, out var previous))
				{
					PreviousPresentationMode = previous;
					OnPropertyChanged(nameof(DidPresentOnAirFromNotPresenting));
					OnPropertyChanged(nameof(DidPresentOnAirFromOffAir));
					OnPropertyChanged(nameof(DidPresentOffAirFromNotPresenting));
					OnPropertyChanged(nameof(DidPresentOffAirFromOnAir));
					OnPropertyChanged(nameof(DidStopPresentingFromOnAir));
					OnPropertyChanged(nameof(DidStopPresentingFromOffAir));
					OnPropertyChanged(nameof(CurrentPresentationMode));
				}
			}
		}

		public PresentationMode PreviousPresentationMode
		{
			get => _previousPresentationMode;
			private set => Notifier.SetProperty(ref _previousPresentationMode, value);
		}

		/// <summary>
		/// Each of these is true only for its exact pair of previous and current modes; they are
		/// re-raised together whenever the current mode changes.
		/// </summary>
		public bool DidPresentOnAirFromNotPresenting => PreviousPresentationMode == PresentationMode.NotPresenting && CurrentPresentationMode == PresentationMode.OnAir;
		public bool DidPresentOnAirFromOffAir => PreviousPresentationMode == PresentationMode.OffAir && CurrentPresentationMode == PresentationMode.OnAir;
		public bool DidPresentOffAirFromNotPresenting => PreviousPresentationMode == PresentationMode.NotPresenting && CurrentPresentationMode == PresentationMode.OffAir;
		public bool DidPresentOffAirFromOnAir => PreviousPresentationMode == PresentationMode.OnAir && CurrentPresentationMode == PresentationMode.OffAir;
		public bool DidStopPresentingFromOnAir => PreviousPresentationMode == PresentationMode.OnAir && CurrentPresentationMode == PresentationMode.NotPresenting;
		public bool DidStopPresentingFromOffAir => PreviousPresentationMode == PresentationMode.OffAir && CurrentPresentationMode == PresentationMode.NotPresenting;

		/// <summary>
		/// A single shared parameter instance with DoNotBlankFirst set to true.
		/// </summary>
		public IStopPresentingCommandParameter StopPresentingNowCommandParameter { get; } = new StopPresentingCommandParameter()
		{
			DoNotBlankFirst = true,
		};

		public IKeyHookService KeyHookService { get; }

		public INotificationViewModel LastActiveWork
		{
			get => _lastActiveWork;
			private set => Notifier.SetProperty(ref _lastActiveWork, value);
		}

		public bool HasNotifications
		{
			get => _hasNotifications;
			private set => Notifier.SetProperty(ref _hasNotifications, value);
		}

		public bool HasUnreadNotifications
		{
			get => _hasUnreadNotifications;
			private set => Notifier.SetProperty(ref _hasUnreadNotifications, value);
		}

		public string ShowNotificationsCaption
		{
			get => _showNotificationsCaption;
			private set => Notifier.SetProperty(ref _showNotificationsCaption, value);
		}

		public IReadOnlyObservableList<Messaging.NotificationMessage> Notifications => NotificationsInternal;
		public bool HasNotification => TopNotification != null;
		public Messaging.NotificationMessage TopNotification
		{
			get
			{
				// The newest notification is the last one, since HandleNotificationMessage
				// appends; an empty list gives null.
				var all = NotificationsInternal.ReadOnly;
				if (all.Count == 0)
					return null;
				else
					return all[all.Count - 1];
			}
		}

		/// <summary>
		/// Other users plus the current user, so this is never below 1.
		/// </summary>
		public int ActiveUserCount => OtherUserActivity.Count + 1;
		public bool HasOtherUserActivity
		{
			get => _hasOtherUserActivity;
			private set => Notifier.SetProperty(ref _hasOtherUserActivity, value);
		}

		public bool IsMcpClientAttached
		{
			get => _isMcpClientAttached;
			private set => Notifier.SetProperty(ref _isMcpClientAttached, value);
		}

		public string McpClientToolTip
		{
			get => _mcpClientToolTip;
			private set => Notifier.SetProperty(ref _mcpClientToolTip, value);
		}

		/// The status-bar tooltip that names the attached extension guests. Empty names (an older
		/// guest, or none) fall back to "an MCP client" rather than leaving a dangling "Connected:".

		internal static string McpClientToolTipFor(string clientNames)
		{
			// McpClientToolTipFor("X") gives "Connected to OblaRo: X".
			return "Connected to OblaRo: " + (string.IsNullOrEmpty(clientNames) ? "an MCP client" : clientNames);
		}

		private void HandleGlobalsPropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			// The MCP branch only acts when a server was supplied and the feature can be granted;
			// snap-highlight grant changes re-evaluate the indicator.
			if (e.PropertyName == nameof(Globals.HasFeature_Extensions_Mcp) && _remoteServer != null && Globals.CanGrantFeature_Extensions_Mcp)
			{
				SyncRemoteServer();
			}
			else if (e.PropertyName == nameof(Globals.HasFeature_SnappyHighlights))
			{
				RefreshSnapIndicator();
			}
		}

		public HighlightSnapIndicator SnapIndicator
		{
			get => _snapIndicator;
			private set => Notifier.SetProperty(ref _snapIndicator, value);
		}

		private void HandleToolSettingsChanged(object sender, PropertyChangedEventArgs e)
		{
			// One handler serves both the tool settings and the highlight settings objects; only a
			// change of tool or snap mode matters here.
			if (e.PropertyName is nameof(Settings.CanvasToolSettings.Tool) or nameof(Settings.HighlightAnnotationSettings.SnapMode))
			{
				RefreshSnapIndicator();
			}
		}

		private void HandlePageWordsChanged(object sender, PageWordsChangedEventArgs e)
		{
			// Page-words events are marshalled to the main thread before the stored status and the
			// bound indicator are updated.
			OblaRo.Extensions.TaskExtensions.HandleFaulted(OblaRoContext.MainThreadDispatcher.InvokeAsyncChecked(() =>
			{
				_latestPageWords = e.Status;
				RefreshSnapIndicator();
			}), LogAspect.Threading);
		}

		private void RefreshSnapIndicator()
		{
			if (_pageWords is null)
			{
				return;
			}

			var settings = OblaRoContext.AppSettings.Presentation.ToolSettings;
			// The indicator is derived from four inputs: the snap-highlight feature grant, the
			// chosen tool, the highlight snap mode and the latest page-words status.
			SnapIndicator = HighlightSnapIndicator.For(Globals.HasFeature_SnappyHighlights, settings.Tool, settings.HighlightSettings.SnapMode, _latestPageWords);
		}

		private void SyncRemoteServer()
		{
			if (_remoteServer == null)
			{
				return;
			}

			// When granted, reading Value creates the server on first use; Start is called on
			// every grant change, not just the first.
			if (Globals.HasFeature_Extensions_Mcp)
			{
				var server = _remoteServer.Value;
				if (!_isRemoteServerSubscribed)
				{
					_isRemoteServerSubscribed = true;
					server.Changed += HandleRemoteServerChanged;
				}
				server.Start();
			}
			else if (_remoteServer.IsValueCreated)
			{
				_remoteServer.Value.Stop();
			}
		}

		/// The local extension server attached or detached a guest; mirror it into the status bar.
		/// React only when the attached/no-attached presence itself flips (e.g. a second client
		/// attaching while one is connected changes neither), and notify on that same transition.

		private void HandleRemoteServerChanged(object sender, EventArgs e)
		{
			OblaRo.Extensions.TaskExtensions.HandleFaulted(OblaRoContext.MainThreadDispatcher.InvokeAsyncChecked(() =>
			{
				var server = (IPluginRemoteServer)sender;
				// Presence is recomputed from AttachedCount on each event; the tooltip is
				// refreshed every time, even when presence did not flip.
				var attached = server.AttachedCount > 0;
				bool changed = attached != IsMcpClientAttached;
				IsMcpClientAttached = attached;
				McpClientToolTip = attached ? McpClientToolTipFor(server.ClientName) : null;
				// Only a real connect/disconnect is worth announcing.
				if (changed)
				{
					OblaRoContext.AppMessenger.Notify(attached
						? $"{server.ClientName} connected: it can read the open case through the extension API."
						: $"{server.ClientName} disconnected.", 5000);
				}
			}), LogAspect.Threading);
		}
		public User CurrentUser
		{
			get => _currentUser;
			private set => Notifier.SetProperty(ref _currentUser, value);
		}

		public string UserActivityCaption
		{
			get => _userActivityCaption;
			private set => Notifier.SetProperty(ref _userActivityCaption, value);
		}

		public bool IsDatabaseBusy
		{
			get => _isDatabaseBusy;
			private set => Notifier.SetProperty(ref _isDatabaseBusy, value);
		}

		/// The case is unreachable: the shared database could not be opened or read (the common
		/// case being the network path to its drive or server has dropped). Drives the status
		/// bar's "case unavailable" badge and the dialog the user opens from it.

		public bool IsCaseUnavailable
		{
			get => _isCaseUnavailable;
			private set => Notifier.SetProperty(ref _isCaseUnavailable, value);
		}

		/// Short label for the badge.

		public string CaseUnavailableCaption
		{
			get => _caseUnavailableCaption;
			private set => Notifier.SetProperty(ref _caseUnavailableCaption, value);
		}

		/// Summary for the badge tooltip and the dialog body.

		public string CaseUnavailableDetail
		{
			get => _caseUnavailableDetail;
			private set => Notifier.SetProperty(ref _caseUnavailableDetail, value);
		}

		/// Opens the case-unavailable dialog.

		public Task ShowCaseUnavailable()
		{
			return ViewModelContext.Case.ShowUnavailableDialog();
		}

		private void HandleCaseUnavailableMessage(object sender, CaseUnavailableMessage message)
		{
			// The badge caption is the cause's title in sentence casing; the full message goes to
			// the detail.
			CaseUnavailableCaption = message.Cause.Title.Humanize(LetterCasing.Sentence);
			CaseUnavailableDetail = message.Cause.Message;
			IsCaseUnavailable = true;
		}

		private void HandleCaseAvailableMessage(object sender, CaseAvailableMessage message)
		{
			ClearCaseUnavailable();
		}

		private void ClearCaseUnavailable()
		{
			// Shared by the case opened, closed and available handlers so the badge and its texts
			// always clear together.
			IsCaseUnavailable = false;
			CaseUnavailableCaption = null;
			CaseUnavailableDetail = null;
		}

		public bool IsNotificationPanelOpen
		{
			get => _isNotificationPanelOpen;
			set => Notifier.SetProperty(ref _isNotificationPanelOpen, value);
		}

	}
}
