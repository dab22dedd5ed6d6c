using OblaRo.Collections;
using OblaRo.Models;
using OblaRo.Media;
using OblaRo.Transcripts;

namespace OblaRo.ViewModels.Designations;

/// <summary>
/// Transcript synchronization workspace.
/// </summary>
public interface ITranscriptSyncherViewModel : IDialogViewModel, ICanvasViewModel
{
	#region Properties
	ITranscriptViewModel Transcript { get; }

	/// <summary>
	/// Gets the list of segments to sync.
	/// </summary>
	IReadOnlyArray<ITranscriptSegmentViewModel> Segments { get; }

	/// <summary>
	/// Gets the list of transcript lines
	/// </summary>
	IReadOnlyArray<ITranscriptLineViewModel> TranscriptLines { get; }

	/// <summary>
	/// Top and bottom lines are both settable so the visible range can be reported in both
	/// directions; the sticky middle line is set separately through SetTranscriptMiddleLine.
	/// </summary>
	ITranscriptLineViewModel TranscriptTopLine { get; set; }

	ITranscriptLineViewModel TranscriptBottomLine { get; set; }

	IReadOnlyArray<RecordOption<Deposition>> Depositions { get; }

	Deposition SelectedDeposition { get; }

	IReadOnlyArray<ITranscriptLineViewModel> SelectedTranscriptLines { get; }

	bool SuppressInstructions { get; set; }

	bool ShowInstructions { get; set; }

	/// <summary>
	/// Gets or sets whether there are unsaved changes.
	/// Setting this also sets the tab header change marker during edit mode.
	/// </summary>
	bool HasUnsavedChanges { get; set; }

	/// <summary>
	/// Observable so the view updates as problems are added or cleared; HasSyncProblems is get-only
	/// and should stay in step with this list.
	/// </summary>
	ObservableList<ITranscriptSyncProblemViewModel> SyncProblems { get; }

	bool HasSyncProblems { get; }
	#endregion

	#region Methods
	/// <summary>
	/// Returns a Task; await it before reading TranscriptLines or selecting a line, or the previous
	/// list may still be in place.
	/// </summary>
	Task ReloadTranscriptLines();

	Task SaveTranscript();

	/// <summary>
	/// Defaults to selecting without scrolling; pass true when the line may be off screen and
	/// should be brought into view.
	/// </summary>
	void SelectLine(ITranscriptLineViewModel line, bool bringIntoView = false);

	/// <summary>
	/// Navigates all segment players to the start time of the currently selected transcript line.
	/// </summary>
	Task SeekToSelectedLine();

	/// <summary>
	/// Seeks all segment players by the given time delta (positive = forward, negative = backward).
	/// </summary>
	Task SeekRelative(TimeSpan delta);

	/// <summary>
	/// Seeks all segment players to time zero.
	/// </summary>
	Task SeekToStart();

	/// <summary>
	/// Toggles global play/pause across all segment players.
	/// </summary>
	Task TogglePlayPause();

	/// <summary>
	/// Selects the previous transcript line and seeks the media.
	/// </summary>
	void SelectPreviousTranscriptLine();

	/// <summary>
	/// Selects the next transcript line and seeks the media.
	/// </summary>
	void SelectNextTranscriptLine();

	/// <summary>
	/// Increases playback speed across all segment players.
	/// </summary>
	void IncreasePlaybackSpeed();

	/// <summary>
	/// Decreases playback speed across all segment players.
	/// </summary>
	void DecreasePlaybackSpeed();

	/// <summary>
	/// Navigates to the page specified in the GoTo text box.
	/// </summary>
	void GoToSelectedPage();

	/// <summary>
	/// Same find methods as on ITranscriptViewModel; keep their behaviour matching when changing
	/// either.
	/// </summary>
	void FindNext();

	void FindPrevious();

	void Find();
	#endregion

	#region Commands
	/// <summary>
	/// Sets the time code on the selected transcript lines at the current playback position.
	/// </summary>
	Task SetTimecode();

	/// <summary>
	/// Clears the time code on the selected transcript lines.
	/// </summary>
	Task ClearTimecode();

	/// <summary>
	/// Steps the time code on the selected transcript lines by the given delta.
	/// </summary>
	Task StepTimecode(TimeSpan delta);

	/// <summary>
	/// Shifts all time codes in the current segment by the given delta.
	/// </summary>
	Task ShiftTimecodes();

	/// <summary>
	/// Re-validates the sync state by computing true timecodes and comparing
	/// against disk. Shows a summary of any problems found.
	/// </summary>
	Task ValidateSync();

	/// <summary>
	/// Resets all filter options to defaults.
	/// </summary>
	void ResetFilters();

	/// <summary>
	/// Plays or resumes playback.
	/// Play and Pause are idempotent: Play only starts if paused, Pause only waits if playing.
	/// </summary>
	Task Play();

	/// <summary>
	/// Pauses playback.  If currently playing, stops and seeks to the selected transcript line.
	/// </summary>
	Task Pause();

	/// <summary>
	/// Opens an edit dialog for modifying the time code of a transcript line.
	/// </summary>
	Task EditTimecode(ITranscriptLineViewModel vm);

	/// <summary>
	/// Sets a sticky middle line index for keyboard navigation.
	/// Pass null to clear. The view calls this when the mouse is over the scroll viewer.
	/// </summary>
	void SetTranscriptMiddleLine(ITranscriptLineViewModel line);
	#endregion
}
