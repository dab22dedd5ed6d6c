/*
 * Sets up WPF hotkey handling for the commands. It turns key events into hotkeys and gives
 * commands their default key gestures. Whenever the user's custom hotkey collection changes, it
 * reapplies those choices. Initialize registers the defaults, then subscribes to the settings,
 * then runs the base initialization. ForceRequery moves a binding refresh onto the UI dispatcher
 * and re-raises HasPause change notifications for the last focused transcript viewer. Each
 * constructor call stores the new object in the static Instance property, so the most recently
 * built manager is the one exposed there.
 */
using System;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using Humanizer;
using OblaRo.Extensions;
using OblaRo.Services;
using OblaRo.Settings;
using OblaRo.ViewModels;
using OblaRo.ViewModels.Designations;
using OblaRo.Views.Designations;

namespace OblaRo.Commands
{
	using Application = System.Windows.Application;

	public abstract partial class WpfCommandManager : CommandManager
	{
		/// <summary>
		/// Factory supplied by the container that turns a WPF key event into an IWpfHotkey;
		/// CreateHotkey(KeyEventArgs) only forwards to it.
		/// </summary>
		private readonly Func<KeyEventArgs, IWpfHotkey> _wpfHotkeyFactory;

		/// <summary>
		/// Set by the constructor and nowhere else in this class, so it is null until a manager is
		/// built, and a second construction replaces the first.
		/// </summary>
		public static WpfCommandManager Instance { get; private set; }

		public WpfCommandManager(
			Lazy<ICommands> commands,
			Func<IHotkey> hotkeyFactory,
			Func<string, IHotkey> stringHotkeyFactory,
			Func<KeyEventArgs, IWpfHotkey> wpfHotkeyFactory,
			Lazy<ICommandContext> commandContext,
			Lazy<IOblaRoContext> oblaRoContext)
			: base(commands, hotkeyFactory, stringHotkeyFactory, commandContext, oblaRoContext)
		{
			_wpfHotkeyFactory = wpfHotkeyFactory;
			// Assigned last, after the base constructor and the factory field are done, so
			// Instance never points at an object whose hotkey factory is still unset.
			Instance = this;
		}

		/// <summary>
		/// Runs the steps in a fixed order: defaults first, then the settings subscription, then
		/// the base work. The settings handler can therefore only run after every command has its
		/// default hotkey.
		/// </summary>
		public override Task Initialize()
		{
			RegisterHotkeys();
			BindHotkeySettings();
			return base.Initialize();
		}

		/// <summary>
		/// Builds a hotkey from a live key press, for example while the user records a new gesture.
		/// </summary>
		public IWpfHotkey CreateHotkey(KeyEventArgs e)
		{
			return _wpfHotkeyFactory(e);
		}

		/// <summary>
		/// Refreshes the visible command state from any thread and returns a task that completes
		/// once the refresh has run on the UI thread.
		/// </summary>
		protected override Task ForceRequery()
		{
			var app = Application.Current;
			// InvokeAsync queues the delegate on the application's dispatcher; returning its Task
			// lets callers await the refresh instead of just starting it.
			return app.Dispatcher.InvokeAsync(() =>
			{
				app.UpdateBindingTargets();

				// Only acts when a transcript viewer was the last focused view; otherwise the
				// global binding update above is the whole refresh.
				if (CommandContext.NavigationService.TryGetLastFocused<ITranscriptViewerViewModel>(out var viewModel))
				{
					foreach (var transcriptLineViewModel in viewModel.TranscriptLines)
					{
						// Raises HasPause by hand for each line, but only for lines that are
						// ISender and have PropertyChanged subscribers; the null-conditional calls
						// make other lines a no-op.
						var hasPauseArgs = new PropertyChangedEventArgs(nameof(transcriptLineViewModel.HasPause));
						(transcriptLineViewModel as ISender)?.PropertyChanged?.Invoke(transcriptLineViewModel, hasPauseArgs);
					}

					// The grid's bindings are refreshed only when the view model's platform view
					// is a TranscriptViewerView.
					if (viewModel.PlatformView is TranscriptViewerView view)
					{
						view.TranscriptGrid.UpdateBindingTargets();
					}
				}
			}).Task;
		}

		/// <summary>
		/// Modifier text placed in front of shortcut strings; with the default, $"{CmdOrCtrl}+Z"
		/// becomes "Ctrl+Z". A subclass can override it to change every shortcut built from it at
		/// once.
		/// </summary>
		protected virtual string CmdOrCtrl => "Ctrl";

		/// <summary>
		/// Text of the Exit shortcut, kept virtual like CmdOrCtrl so a subclass can supply its own.
		/// </summary>
		protected virtual string ExitHotkeyText => "Alt+F4";

		/// <summary>
		/// Gives commands their default gestures with TrySetHotkey. Commands set to
		/// IsHotkeyReadOnly = false get no default gesture but become editable, so
		/// HandleCustomHotkeysChanged will apply user choices to them.
		/// </summary>
		protected virtual void RegisterHotkeys()
		{
			// Reads the IWpfCommands-typed property once and takes the annotation, designation and
			// presentation command groups from it.
			var commands = Commands;
			var annotationCommands = commands.Annotations;
			var designationCommands = commands.Designations;
			var presentationCommands = commands.Presentation;

			//	Some Hotkeys just can't be deleted
			UndoHotkey = CreateHotkey($"{CmdOrCtrl}+Z");
			RedoHotkey = CreateHotkey($"{CmdOrCtrl}+Y");

			//	See https://msdn.microsoft.com/en-us/library/system.windows.input.key.aspx
			//	The detailed notes at https://infragistics.zendesk.com/hc/en-us/articles/360016245080-Why-can-t-I-enter-certain-characters- advise that
			//	US QWERTY keyboard specific characters should be used in hotkey settings if possible.
			//		The keyboard that would be long-term used by an OblaRo user should be used to enter these characters.
			//		Ex., an English keyboard's "+" key can be entered using Shift+=

			var oblaRoCommands = commands;

			//	App
			oblaRoCommands.DeleteRecords.TrySetHotkey("Shift+Del");
			oblaRoCommands.EditRecords.TrySetHotkey("F2");
			oblaRoCommands.Exit.TrySetHotkey(ExitHotkeyText);
			oblaRoCommands.NewCase.TrySetHotkey($"{CmdOrCtrl}+N");
			oblaRoCommands.OpenCase.TrySetHotkey($"{CmdOrCtrl}+O");
			oblaRoCommands.OpenLastCase.TrySetHotkey($"{CmdOrCtrl}+L");
			// Only makes the command editable; it keeps whatever hotkey it already had.
			oblaRoCommands.OptimizeMedia.IsHotkeyReadOnly = false;
			oblaRoCommands.Print.TrySetHotkey($"{CmdOrCtrl}+P");
			oblaRoCommands.RefreshCase.TrySetHotkey("F9");
			oblaRoCommands.SearchMediaBar.TrySetHotkey($"{CmdOrCtrl}+F");
			oblaRoCommands.ShowUnifiedSearchView.TrySetHotkey($"{CmdOrCtrl}+K");

			//	Annotations
			oblaRoCommands.MarkMediaAsAdmitted.IsHotkeyReadOnly = false;
			oblaRoCommands.MarkL1MediaAsAdmitted.IsHotkeyReadOnly = false;
			oblaRoCommands.UnmarkMediaAsAdmitted.IsHotkeyReadOnly = false;

			//	Case Management
			oblaRoCommands.AddExhibitSticker.IsHotkeyReadOnly = false;
			oblaRoCommands.CreateDocument.IsHotkeyReadOnly = false;

			//	Layout
			oblaRoCommands.ShowLogView.TrySetHotkey("F12");
			oblaRoCommands.ShowPropertiesView.TrySetHotkey("F4");
			oblaRoCommands.ShowDashboardView.TrySetHotkey("F6");
			oblaRoCommands.ShowDesignationEditorView.TrySetHotkey("F7");
			oblaRoCommands.ShowViewerView.TrySetHotkey("F8");
			oblaRoCommands.ShowDesignationsSidebar.TrySetHotkey("Alt+1");
			oblaRoCommands.ShowMediaScriptsSidebar.TrySetHotkey("Alt+2");
			oblaRoCommands.ShowNotebooksSidebar.TrySetHotkey("Alt+3");
			oblaRoCommands.ShowDesignationsSidebarWithSelected.TrySetHotkey("Alt+Shift+1");
			oblaRoCommands.ShowMediaScriptsSidebarWithSelected.TrySetHotkey("Alt+Shift+2");
			oblaRoCommands.ShowNotebooksSidebarWithSelected.TrySetHotkey("Alt+Shift+3");
			oblaRoCommands.ShowTimelineScriptsSidebarWithSelected.TrySetHotkey("Alt+Shift+4");

			//	Options
			oblaRoCommands.ShowPreferencesView.TrySetHotkey($"{CmdOrCtrl}+Comma");
			oblaRoCommands.ShowPerformanceMonitorView.IsHotkeyReadOnly = false;

			//	Utilities
			oblaRoCommands.RunPresentationBenchmark.IsHotkeyReadOnly = false;
			oblaRoCommands.RemoveBatesNumbers.IsHotkeyReadOnly = false;
			oblaRoCommands.RenumberIds.IsHotkeyReadOnly = false;
			oblaRoCommands.ResetSettings.IsHotkeyReadOnly = false;
			oblaRoCommands.VideoExport.IsHotkeyReadOnly = false;
			oblaRoCommands.ShowDatabaseTools.IsHotkeyReadOnly = false;
			oblaRoCommands.ShowDesignationsWizardView.IsHotkeyReadOnly = false;
			oblaRoCommands.ShowExtensionStudio.IsHotkeyReadOnly = false;
			oblaRoCommands.ShowTranscriptSyncherView.IsHotkeyReadOnly = false;
			oblaRoCommands.HideDashboardView.IsHotkeyReadOnly = false;
			oblaRoCommands.AddBatesNumbers.IsHotkeyReadOnly = false;
			oblaRoCommands.ClearRecentCases.IsHotkeyReadOnly = false;
			oblaRoCommands.DeskewPages.IsHotkeyReadOnly = false;
			oblaRoCommands.EditHighlighters.IsHotkeyReadOnly = false;
			oblaRoCommands.ImageExport.IsHotkeyReadOnly = false;
			oblaRoCommands.RemapMediaFiles.IsHotkeyReadOnly = false;
			oblaRoCommands.ShowTimelineScriptsSidebar.IsHotkeyReadOnly = false;
			oblaRoCommands.ShowTimelineScriptsSidebarWithSelected.IsHotkeyReadOnly = false;
			oblaRoCommands.MediaExport.IsHotkeyReadOnly = false;
			// Set after Exit's default, which makes Exit read-only; HandleCustomHotkeysChanged
			// skips read-only commands, so a custom setting never replaces Exit's gesture.
			oblaRoCommands.Exit.IsHotkeyReadOnly = true;

			//	Designations
			oblaRoCommands.CollapseAllTreeNodes.TrySetHotkey($"{CmdOrCtrl}+F9");
			designationCommands.AddDesignation.TrySetHotkey($"{CmdOrCtrl}+S");
			// Written with a literal "Ctrl" instead of CmdOrCtrl, so this gesture stays Ctrl+Space
			// even when a subclass overrides CmdOrCtrl; the same holds for StartPresenting and
			// PublishFull below.
			designationCommands.PreviewTunePosition.TrySetHotkey("Ctrl+Space");
			designationCommands.SaveTunePosition.TrySetHotkey("Enter");
			designationCommands.SaveTunePositionAndSelectNext.TrySetHotkey($"{CmdOrCtrl}+Enter");
			designationCommands.ClearLinkedMedia.TrySetHotkey($"{CmdOrCtrl}+F");
			designationCommands.ToggleScrollingText.TrySetHotkey("T");
			designationCommands.ToggleVideo.TrySetHotkey("Shift+V");
			designationCommands.ToggleLinkSplitScreen.TrySetHotkey($"{CmdOrCtrl}+Shift+F");

			//	Presentation: Layout Options
			presentationCommands.BlankActivePane.TrySetHotkey("B");
			presentationCommands.BlankPresentation.IsHotkeyReadOnly = false;
			presentationCommands.StopPresenting.TrySetHotkey("Esc");
			presentationCommands.ZoomFull.IsHotkeyReadOnly = false;
			presentationCommands.StartPresenting.TrySetHotkey("Ctrl+F5");

			//	Presentation: Publishing
			presentationCommands.Publish.TrySetHotkey("F5");
			presentationCommands.PublishFull.TrySetHotkey("Ctrl+Shift+F5");
			presentationCommands.ReversePublish.TrySetHotkey("Alt+F5");
			presentationCommands.PublishOnAir.TrySetHotkey("Shift+F5");
			presentationCommands.ToggleStatus.TrySetHotkey("Shift+B");
			presentationCommands.ToggleToolbar.TrySetHotkey($"{CmdOrCtrl}+T");
			presentationCommands.ToggleOnAir.TrySetHotkey("Alt+M");

			//	Presentation: Playback and Navigation
			presentationCommands.Pause.TrySetHotkey("Space");
			presentationCommands.Play.TrySetHotkey("Space");
			presentationCommands.Pause2.TrySetHotkey("V");
			presentationCommands.Play2.TrySetHotkey("V");
			// Arrow gestures are written with the arrow characters themselves, as in "→", not with
			// key names.
			presentationCommands.StepForwardMedium.TrySetHotkey($"{CmdOrCtrl}+→");
			presentationCommands.StepBackwardMedium.TrySetHotkey($"{CmdOrCtrl}+←");
			presentationCommands.StepForwardLarge.TrySetHotkey("Alt+→");
			presentationCommands.StepBackwardLarge.TrySetHotkey("Alt+←");
			presentationCommands.FrameStepForward.TrySetHotkey("→");
			presentationCommands.FrameStepBackward.TrySetHotkey("←");
			presentationCommands.FrameStepForward2.TrySetHotkey("Shift+→");
			presentationCommands.FrameStepBackward2.TrySetHotkey("Shift+←");
			presentationCommands.CueStepForward.TrySetHotkey($"{CmdOrCtrl}+PgDn");
			presentationCommands.CueStepBackward.TrySetHotkey($"{CmdOrCtrl}+PgUp");
			presentationCommands.FastForward.IsHotkeyReadOnly = false;
			presentationCommands.FastReverse.IsHotkeyReadOnly = false;
			presentationCommands.SlowForward.IsHotkeyReadOnly = false;
			presentationCommands.SlowReverse.IsHotkeyReadOnly = false;
			presentationCommands.SeekToBegin.IsHotkeyReadOnly = false;
			presentationCommands.SeekToEnd.IsHotkeyReadOnly = false;

			//	Presentation: Video Settings
			presentationCommands.BlankVideo.TrySetHotkey("Shift+V");
			presentationCommands.CropZoomTool.TrySetHotkey("Shift+Z");
			presentationCommands.NudgeLeft.TrySetHotkey("Shift+[");
			presentationCommands.NudgeRight.TrySetHotkey("Shift+]");
			presentationCommands.PanTool.TrySetHotkey("S");
			presentationCommands.ResetToolSettings.IsHotkeyReadOnly = false;
			presentationCommands.RotateLeft.TrySetHotkey("[");
			presentationCommands.RotateRight.TrySetHotkey("]");
			presentationCommands.ZoomFullHeight.TrySetHotkey("F");
			presentationCommands.ZoomFullWidthAtTop.TrySetHotkey("W");
			presentationCommands.ZoomFullWidthAtBottom.TrySetHotkey("Shift+W");
			presentationCommands.ZoomTool.TrySetHotkey("Z");

			//	Presentation: Pane Layouts
			presentationCommands.LayoutSplitHorizontal.TrySetHotkey("\\");
			presentationCommands.LayoutSplitVertical.TrySetHotkey("/");
			presentationCommands.LayoutSplitHorizontalWithNextPage.TrySetHotkey($"{CmdOrCtrl}+\\");
			presentationCommands.LayoutSplitVerticalWithNextPage.TrySetHotkey($"{CmdOrCtrl}+/");
			presentationCommands.LayoutSplitSwap.TrySetHotkey("Alt+/");
			presentationCommands.LayoutSplitSwap2.TrySetHotkey("Alt+\\");

			//	Presentation: Text Navigation
			presentationCommands.ScrollDown.TrySetHotkey("PgDn");
			presentationCommands.ScrollUp.TrySetHotkey("PgUp");
			presentationCommands.ScrollTextDown.TrySetHotkey("↓");
			presentationCommands.ScrollTextUp.TrySetHotkey("↑");

			//	Presentation: Viewer Settings
			presentationCommands.AddPaneRightOfAllPanes.TrySetHotkey("Shift+/");
			presentationCommands.AddPaneBelowAllPanes.TrySetHotkey("Shift+\\");
			presentationCommands.ClearViewer.TrySetHotkey("Esc");

			//	Presentation: Save and Update
			presentationCommands.CacheRecord.TrySetHotkey("Alt+X");
			presentationCommands.SaveClip.TrySetHotkey($"{CmdOrCtrl}+S");
			presentationCommands.SaveTreatment.TrySetHotkey($"{CmdOrCtrl}+S");
			presentationCommands.SaveTreatment2.TrySetHotkey("M");
			presentationCommands.SelectNextPane.TrySetHotkey("Tab");
			presentationCommands.SelectNextPane2.TrySetHotkey("=");
			presentationCommands.ShowFirstL2Media.TrySetHotkey("Home");
			presentationCommands.ShowLastL2Media.TrySetHotkey("End");
			presentationCommands.ShowNextL1Media.TrySetHotkey("Shift+.");
			presentationCommands.ShowNextL2Media.TrySetHotkey("→");
			presentationCommands.ShowNextL2Media2.TrySetHotkey(".");
			presentationCommands.ShowNextL2MediaInAllPanes.TrySetHotkey($"{CmdOrCtrl}+→");
			presentationCommands.ShowPreviousL1Media.TrySetHotkey("Shift+,");
			presentationCommands.ShowPreviousL2Media.TrySetHotkey("←");
			presentationCommands.ShowPreviousL2Media2.TrySetHotkey(",");
			presentationCommands.ShowPreviousL2MediaInAllPanes.TrySetHotkey($"{CmdOrCtrl}+←");
			presentationCommands.ShowPreviousTreatment.TrySetHotkey("↑");
			presentationCommands.ShowNextTreatment.TrySetHotkey("↓");
			presentationCommands.ShowPreviousScene.TrySetHotkey("Alt+←");
			presentationCommands.ShowNextScene.TrySetHotkey("Alt+→");
			presentationCommands.ShowPreviousHistory.TrySetHotkey($"{CmdOrCtrl}+Shift+,");
			presentationCommands.ShowNextHistory.TrySetHotkey($"{CmdOrCtrl}+Shift+.");
			presentationCommands.SelectPreviousPane.TrySetHotkey("Shift+Tab");
			presentationCommands.ShowRecord.TrySetHotkey("X");

			//	Video Markers
			presentationCommands.SeekToPosition.TrySetHotkey($"{CmdOrCtrl}+J");

			//	Link to Case context menu actions
			presentationCommands.UpdateTreatment.TrySetHotkey($"{CmdOrCtrl}+U");
			presentationCommands.UpdateClip.TrySetHotkey($"{CmdOrCtrl}+U");

			//	To Notebook context menu actions
			presentationCommands.SetTargetNotebook.IsHotkeyReadOnly = false;
			presentationCommands.AddToTargetNotebook.TrySetHotkey($"{CmdOrCtrl}+B");
			presentationCommands.AddL1MediaToTargetNotebook.TrySetHotkey("Alt+B");

			//	Layout templates
			presentationCommands.LayoutFull.IsHotkeyReadOnly = false;

			//	Canvas context menu actions
			presentationCommands.CopyCanvasAsImage.TrySetHotkey($"{CmdOrCtrl}+Alt+C");
			presentationCommands.SaveCanvasAsImage.IsHotkeyReadOnly = false;

			//	Publishing and Presenting
			presentationCommands.PublishAsText.IsHotkeyReadOnly = false;
			presentationCommands.PublishWithoutLinkedMedia.IsHotkeyReadOnly = false;

			//	Annotations: Drawing Tools
			annotationCommands.ArrowTool.TrySetHotkey("Shift+A");
			annotationCommands.CalloutTool.TrySetHotkey("C");
			annotationCommands.ColorPreset0.TrySetHotkey("Shift+0");
			annotationCommands.ColorPreset1.TrySetHotkey("Shift+1");
			annotationCommands.ColorPreset2.TrySetHotkey("Shift+2");
			annotationCommands.ColorPreset3.TrySetHotkey("Shift+3");
			annotationCommands.ColorPreset4.TrySetHotkey("Shift+4");
			annotationCommands.ColorPreset5.TrySetHotkey("Shift+5");
			annotationCommands.ColorPreset6.TrySetHotkey("Shift+6");
			annotationCommands.ColorPreset7.TrySetHotkey("Shift+7");
			annotationCommands.ColorPreset8.TrySetHotkey("Shift+8");
			annotationCommands.ColorPreset9.TrySetHotkey("Shift+9");
			annotationCommands.DrawingTool.TrySetHotkey("D");
			annotationCommands.EllipseTool.TrySetHotkey("Shift+C");
			annotationCommands.EraseAll.TrySetHotkey("E");
			annotationCommands.EraseBack.TrySetHotkey($"{CmdOrCtrl}+E");
			annotationCommands.EraseBack2.TrySetHotkey("Del");
			annotationCommands.EraseSelected.TrySetHotkey("Del");
			annotationCommands.FilledEllipseTool.TrySetHotkey($"{CmdOrCtrl}+Shift+C");
			annotationCommands.FilledPolygonTool.TrySetHotkey($"{CmdOrCtrl}+Shift+H");
			annotationCommands.FilledRectangleTool.TrySetHotkey($"{CmdOrCtrl}+Shift+S");
			annotationCommands.FreehandTool.TrySetHotkey("Shift+F");
			annotationCommands.HighlightTool.TrySetHotkey("H");
			annotationCommands.InvertTool.TrySetHotkey("I");
			annotationCommands.LineTool.TrySetHotkey("Shift+L");
			annotationCommands.PolygonTool.TrySetHotkey("Shift+H");
			annotationCommands.RectangleTool.TrySetHotkey("Shift+S");
			annotationCommands.RedactTool.TrySetHotkey("R");
			annotationCommands.SelectTool.TrySetHotkey("A");
			annotationCommands.TextTool.TrySetHotkey("Shift+T");
		}

		private void BindHotkeySettings()
		{
			// The handler is attached once per Initialize call; it fires for any change to the
			// CustomHotkeys collection.
			OblaRoContext.AppSettings.UserInterface.CustomHotkeys.ItemsChanged += HandleCustomHotkeysChanged;
		}

		/// <summary>
		/// Gives each editable command its custom hotkey, matched by command name, and resets the
		/// others to their defaults.
		/// </summary>
		private void HandleCustomHotkeysChanged(object sender, OblaRo.Collections.Specialized.CollectionChangeEventArgs<CommandHotkey> e)
		{
			// The event arguments are not read; the whole collection is re-read so every editable
			// command is recomputed from the current settings.
			var customHotkeys = OblaRoContext.AppSettings.UserInterface.CustomHotkeys;
			// Read-only commands are filtered out, so their hotkeys stay as registered. For
			// example, Exit keeps ExitHotkeyText even if a custom entry names it.
			foreach (var command in base.Commands.All.Where(c => !c.IsHotkeyReadOnly))
			{
				// Matching is by exact CommandName equality; if the collection holds two entries
				// for one command, FirstOrDefault picks the earlier one.
				var custom = customHotkeys.FirstOrDefault(h => h.Command == command.CommandName);
				// A command with no custom entry is reset, so removing a custom hotkey from the
				// settings brings the command back to its default gesture.
				if (custom is null)
					command.ResetHotkey();
				else
					command.TrySetHotkey(custom.Hotkey, isDefault: false);
			}
		}

		/// <summary>
		/// Hides the base Commands with a typed view; the cast throws InvalidCastException if the
		/// base collection does not implement IWpfCommands.
		/// </summary>
		protected IWpfCommands Commands => (IWpfCommands)base.Commands;
	}
}
