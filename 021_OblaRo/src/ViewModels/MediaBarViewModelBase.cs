/*
 * Backs the dockable media bar, which holds eight fixed tabs and a changing list of sidebars.
 * ActiveContent tracks the tree most recently activated. When a tree's selection changes, the
 * current selection is published on the app messenger. A ShowInMediaBarMessage is answered by
 * picking the trees that fit the record's type, opening them, expanding them and selecting the
 * record. Tab selection and activation handlers are attached only while the view is shown.
 * Sidebars are hooked as they are added and unhooked as they are removed. Under themes whose id
 * starts with "onyx.", the caption follows the first opened tab.
 */
using OblaRo.Collections;
using OblaRo.Extensions;
using OblaRo.Logging;
using OblaRo.Messaging;
using OblaRo.Models;
using OblaRo.Themes;
using OblaRo.Transcripts;
using OblaRo.ViewModels.MediaTrees;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;

namespace OblaRo.ViewModels
{
	public abstract class MediaBarViewModelBase : DockableViewModelBase
	{
		private readonly Themes.IThemeManager _themes;

		protected MediaBarViewModelBase(IDocumentsTabViewModel documentsTabModel, IAudiovisualsTabViewModel videosTabModel,
			ITranscriptsTabViewModel transcriptsTabModel, IDesignationsTabViewModel designationsTabModel,
			IMediaScriptsTabViewModel mediaScriptsTabModel, ITimelineScriptsTabViewModel timelineScriptsTabModel,
			INotebooksTabViewModel notebooksTabModel, IModelsTabViewModel modelsTabModel,
			ITranscriptToolkit transcriptToolkit, Themes.IThemeManager themes, IViewModelContext viewModelContext)
			: base(viewModelContext)
		{
			TranscriptToolkit = transcriptToolkit;

			DocumentsTabModel = documentsTabModel;
			AudiovisualsTabModel = videosTabModel;
			TranscriptsTabModel = transcriptsTabModel;
			DesignationsTabModel = designationsTabModel;
			MediaScriptsTabModel = mediaScriptsTabModel;
			TimelineScriptsTabModel = timelineScriptsTabModel;
			NotebooksTabModel = notebooksTabModel;
			ModelsTabModel = modelsTabModel;
			// The order matters, because CurrentMediaTab returns the first opened tab in this
			// order.
			MediaTabs.AddRange(
			[
				documentsTabModel,  videosTabModel, transcriptsTabModel,
				designationsTabModel, mediaScriptsTabModel, timelineScriptsTabModel,
				notebooksTabModel, modelsTabModel
			]);

			_themes = themes;
			foreach (var tab in MediaTabs)
			{
				tab.PropertyChanged += HandleMediaTabPropertyChanged;
			}
			_themes.PropertyChanged += HandleThemePropertyChanged;
			UpdateDisplayName();

			// The documents tab is the active tree until another tree is activated or a sidebar is
			// added.
			ActiveContent = DocumentsTabModel;
			_activeContent = ActiveContent;

			TimelineScriptsTabModel.IsVisible = false;

			Sidebars.ItemsChanged += HandleSidebarsItemsChanged;

			OblaRoContext.AppMessenger.Register<ShowInMediaBarMessage>(this, HandleShowInMediaBarMessage);
		}

		public async Task SelectRecord(ICaseRecord record, ICaseRecord treeAncestor = null, bool bringToTop = false, bool doNotChangeMediaBarTab = false,
			bool doNotExpand = false, bool ignoreFocus = false, bool showInViewer = false)
		{
			// The ancestor's trees are tried first. A null ancestor yields an empty list, so the
			// trees are then found from the record itself. doNotChangeMediaBarTab limits the
			// search to trees that are already open.
			var trees = FindTreesForRecord(treeAncestor, onlyIfOpen: doNotChangeMediaBarTab, onlyIfMostRecentlyFocused: !ignoreFocus);
			if (!trees.Any())
			{
				trees = FindTreesForRecord(record, onlyIfOpen: doNotChangeMediaBarTab, onlyIfMostRecentlyFocused: !ignoreFocus);
				if (!trees.Any()) return;
			}

			// Unless ignoreFocus is set, only the first candidate is kept. For example, a
			// MediaScene with no focused match gives the scripts tab plus two script sidebars, and
			// only the tab remains.
			if (!ignoreFocus && trees.Count > 0) trees.RemoveRange(1, trees.Count - 1);

			foreach (var tree in trees) tree.IsOpened = true;
			if (!doNotExpand && treeAncestor is not null)
			{
				// The steps run in this order, with 100 ms pauses between them: open the trees,
				// expand to the ancestor, then select the record.
				await Task.Delay(100);

				foreach (var tree in trees)
				{
					var item = await tree.TreeRoot.ExpandToRecord(treeAncestor);
					if (item is not null) item.IsExpanded = true;
				}
			}

			await Task.Delay(100);

			foreach (var tree in trees) await tree.SelectRecord(record, bringToTop, doNotExpand);

			if (showInViewer)
			{
				SendShowInViewerRequest(OblaRoContext.AppMessenger, record, Globals.HasFeature_Obsidian);
			}
		}

		/// <summary>
		/// With the Obsidian feature the media bar message is sent, otherwise the record selection
		/// message; both ask to show the record in the viewer.
		/// </summary>
		internal static void SendShowInViewerRequest(IMessenger messenger, ICaseRecord record, bool obsidian)
		{
			if (obsidian)
			{
				var message = new MediaBarSelectionChangedMessage([record], isShowInViewerRequested: true);
				messenger.Send(message);
			}
			else
			{
				var message = new RecordSelectionChangedMessage(((IRecord)record).AsReadOnlyArrayOf(), isShowInViewerRequested: true);
				messenger.Send(message);
			}
		}

		#region BaseOverrides Events

		protected override void OnViewAppeared()
		{
			base.OnViewAppeared();
			// If no tree has been set active, the first opened tab is used.
			if (ActiveContent is null) ActiveContent = CurrentMediaTab;

			// These handlers are attached here and removed in OnViewDisappeared. The pairing keeps
			// repeated appear cycles from attaching duplicate handlers.
			foreach (var tab in MediaTabs)
			{
				tab.SelectionChanged += HandleMediaTreeRecordSelected;
				tab.Activated += HandleMediaTreeActivated;
			}
		}

		protected override void OnViewDisappeared()
		{
			foreach (var tab in MediaTabs)
			{
				tab.SelectionChanged -= HandleMediaTreeRecordSelected;
				tab.Activated -= HandleMediaTreeActivated;
			}

			base.OnViewDisappeared();
		}

		#endregion

		#region Events

		private IReadOnlyArray<ICaseRecord> _previousSelection = ReadOnlyArray<ICaseRecord>.Empty;
		private void OnRecordSelected()
		{
			// ignore random activations that don't raise selection changed events
			var activeTree = ActiveContent;
			// When the active tree is closed, the selection is read from the first opened tab.
			if (!ActiveContent.IsOpened) activeTree = CurrentMediaTab;

			var selected = activeTree.SelectedItems;
			// If the selection matches the last one sent, no message goes out, so repeated
			// activations don't broadcast again.
			if (selected.IsSequenceEquivalent(_previousSelection)) return;

			_previousSelection = selected;

			// This flag is true when hotkey focus is on a media tree or on the media bar, and it
			// goes into the message with the selection.
			var router = NavigationService.HotkeyFocusedViewModel is IMediaTreeViewModel || NavigationService.HotkeyFocusedViewModel is IMediaBarViewModel;
			var msg = new RecordSelectionChangedMessage(selected, router);
			OblaRoContext.AppMessenger.Send(msg);
		}

		/// <summary>
		/// Kept apart from _previousSelection so that the Obsidian message and the throttled
		/// message each skip repeats on their own.
		/// </summary>
		private IReadOnlyArray<ICaseRecord> _previousSelection_Obsidian = ReadOnlyArray<ICaseRecord>.Empty;
		private void OnRecordSelected_Obsidian()
		{
			if (!Globals.HasFeature_Obsidian) return;

			// ignore random activations that don't raise selection changed events
			var activeTree = ActiveContent;
			if (!ActiveContent.IsOpened) activeTree = CurrentMediaTab;

			var selected = activeTree.SelectedItems;
			if (selected.IsSequenceEquivalent(_previousSelection_Obsidian)) return;

			_previousSelection_Obsidian = selected;

			var router = NavigationService.HotkeyFocusedViewModel is IMediaTreeViewModel || NavigationService.HotkeyFocusedViewModel is IMediaBarViewModel;
			// The records are copied into an IRecord array, and AsImmutableArray wraps that array
			// without copying it again.
			var msg = new MediaBarSelectionChangedMessage(ImmutableCollectionsMarshal.AsImmutableArray(selected.ToArray<IRecord>()), router);
			OblaRoContext.AppMessenger.Send(msg);
		}

		/// <summary> if ambiguous (matches more than one tab, only most recently focused is returned) </summary>
		private List<IMediaTreeViewModel> FindTreesForRecord(IRecord record, bool onlyIfOpen, bool onlyIfMostRecentlyFocused)
		{
			var list = new List<IMediaTreeViewModel>();
			if (record is null) return list;

			// Each record type maps to one tab plus any sidebars of the matching kind. Types not
			// listed here get an empty list, as do notebooks that are neither container nor
			// native.
			switch (record)
			{
				case Document:
				case Page:
				case Treatment:
					list.Add(DocumentsTabModel);
					break;
				case Audiovisual:
				case AudiovisualSegment:
				case Clip:
					list.Add(AudiovisualsTabModel);
					break;
				case Deposition:
					list.Add(TranscriptsTabModel);
					break;
				case MediaScript:
				case MediaScene:
					list.Add(MediaScriptsTabModel);
					list.AddRange(Sidebars.OfType<IMediaScriptsSidebarViewModel>());
					break;
				case DesignationScript:
				case DesignationScene:
				case Link:
					list.Add(DesignationsTabModel);
					list.AddRange(Sidebars.OfType<IDesignationsSidebarViewModel>());
					break;
				case TimelineScript:
				case TimelineScene:
					list.Add(TimelineScriptsTabModel);
					list.AddRange(Sidebars.OfType<ITimelineScriptsSidebarViewModel>());
					break;
				case Notebook { IsContainer: true } or Notebook { IsNative: true }:
					list.Add(NotebooksTabModel);
					list.AddRange(Sidebars.OfType<INotebooksSidebarViewModel>());
					break;
				case Model or ModelScene or ModelTreatment:
					list.Add(ModelsTabModel);
					break;
			}

			IMediaTreeViewModel lastFocused = null;
			if (onlyIfOpen)
			{
				list.RemoveAll(c => !c.IsOpened);
			}

			// If the most recently focused view is one of the candidates, the list becomes just
			// that view. Otherwise every candidate stays in the list.
			if (onlyIfMostRecentlyFocused && NavigationService.TryGetLastFocused(out lastFocused, list.Contains))
			{
				list.Clear();
				list.Add(lastFocused);
			}

			return list;
		}

		private void HandleSidebarsItemsChanged(object sender, CollectionChangeEventArgs<IMediaSidebarViewModel> e)
		{
			foreach (var sidebar in e.Removed)
			{
				// A removed sidebar that was active hands that role to the first opened tab, and
				// its handlers are detached.
				if (ReferenceEquals(ActiveContent, sidebar)) ActiveContent = CurrentMediaTab;
				sidebar.Activated -= HandleMediaTreeActivated;
				sidebar.SelectionChanged -= HandleMediaTreeRecordSelected;
			}

			if (e.Added.Count > 0)
			{
				var added = e.Added;
				// The last sidebar added becomes the active tree.
				ActiveContent = added[added.Count - 1];

				foreach (var sidebar in e.Added)
				{
					sidebar.Activated += HandleMediaTreeActivated;
					sidebar.SelectionChanged += HandleMediaTreeRecordSelected;
				}
			}
		}

		private void HandleMediaTreeActivated(object sender, EventArgs e) => ActiveContent = (IMediaTreeViewModel)sender;

		private void HandleMediaTreeRecordSelected(object sender, EventArgs e)
		{
			try
			{
				// Selection events from closed trees are ignored.
				if (sender is IMediaTreeViewModel tree && tree.IsOpened)
				{
					var previous = _previousSelection ?? ReadOnlyArray<ICaseRecord>.Empty;
					// The handlers run only when the tree now selects records that were not in the
					// previous selection. The Obsidian message goes out at once, and the other
					// message is throttled to 50 ms. Otherwise, for a shrunk or equal selection,
					// the previous selection is reset to empty so that the next call to
					// OnRecordSelected is not skipped as a repeat.
					if ((tree.SelectedItems ?? ReadOnlyArray<ICaseRecord>.Empty).Except(previous).ToReadOnly().Count > 0)
					{
						OnRecordSelected_Obsidian();
						Notifier.InvokeThrottled(OnRecordSelected, 50);
					}
					else
					{
						_previousSelection = ReadOnlyArray<ICaseRecord>.Empty;
					}
				}
			}
			catch (Exception ex) { Log.Handle(ex); }
		}

		private Task HandleShowInMediaBarMessage(object a, ShowInMediaBarMessage msg, CancellationToken token)
		{
			// The message fields are passed through unchanged, and the returned task lets the
			// messenger await the whole selection.
			return SelectRecord(msg.Record, msg.Ancestor, msg.BringToTop, msg.DoNotChangeTab, msg.DoNotExpand, msg.IgnoreFocus, msg.ShowInViewer);
		}

		#endregion

		#region Properties

		protected ITranscriptToolkit TranscriptToolkit { get; }

		public ObservableList<IMediaTabViewModel> MediaTabs { get; } = [];
		public ObservableList<IMediaSidebarViewModel> Sidebars { get; } = [];

		public IMediaTreeViewModel ActiveContent
		{
			get => _activeContent;
			set => Notifier.SetProperty(ref _activeContent, value);
		}
		private IMediaTreeViewModel _activeContent;

		public IReadOnlyList<ICaseRecord> GetSelectedRecords()
		{
			var activeTree = ActiveContent;
			// If the active tree is null or closed, the first opened tab is used instead. With no
			// open tab, the result is an empty array.
			if (activeTree?.IsOpened != true) activeTree = CurrentMediaTab;
			return activeTree?.TreeItems.SelectedDescendants.Select(d => d.Item)?.WhereNotNull()?.ToArray() ?? [];
		}

		/// <summary>
		/// The check ignores case, and a null theme id counts as false.
		/// </summary>
		private bool IsTitledAfterTab => _themes.CurrentThemeId?.StartsWith("onyx.", StringComparison.OrdinalIgnoreCase) ?? false;
		private void UpdateDisplayName()
		{
			// Other themes show the fixed resource caption. Under an onyx theme with no opened
			// tab, the caption stays as it was.
			if (!IsTitledAfterTab)
			{
				DisplayName = Properties.Resources.MediaBar_Caption;
				return;
			}

			var tab = CurrentMediaTab;
			if (tab is not null) DisplayName = tab.DisplayName;
		}

		private void HandleMediaTabPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
		{
			switch (e.PropertyName)
			{
				// A null property name means every property may have changed, so the caption is
				// rebuilt.
				case null:
				case nameof(IMediaTreeViewModel.IsOpened):
				case nameof(ViewModels.IViewModel.DisplayName):
					UpdateDisplayName();
					break;
			}
		}

		private void HandleThemePropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
		{
			switch (e.PropertyName)
			{
				case null:
				case nameof(Themes.IThemeManager.CurrentThemeId):
					UpdateDisplayName();
					break;
			}
		}

		/// <summary>
		/// Returns null when no tab is opened.
		/// </summary>
		public IMediaTabViewModel CurrentMediaTab => MediaTabs.FirstOrDefault(t => t.IsOpened);

		public IDocumentsTabViewModel DocumentsTabModel { get; }
		public IAudiovisualsTabViewModel AudiovisualsTabModel { get; }
		public ITranscriptsTabViewModel TranscriptsTabModel { get; }
		public IDesignationsTabViewModel DesignationsTabModel { get; }
		public IMediaScriptsTabViewModel MediaScriptsTabModel { get; }
		public ITimelineScriptsTabViewModel TimelineScriptsTabModel { get; }
		public INotebooksTabViewModel NotebooksTabModel { get; }
		public IModelsTabViewModel ModelsTabModel { get; }

		#endregion
	}
}
