using OblaRo.Collections;
using OblaRo.Models;

namespace OblaRo.ViewModels.Designations;

/// <summary>
/// Specialized dockable view model that displays a transcript.
/// </summary>
public interface ITranscriptViewerViewModel : IDockableViewModel
{
	#region Properties
	ITranscriptViewModel Transcript { get; }

	/// <summary>
	/// Gets whether there are contiguous selected lines.
	/// </summary>
	bool HasContiguousSelectedLines { get; }

	/// <summary>
	/// Gets whether any lines are selected.
	/// </summary>
	bool HasSelectedLines { get; }

	/// <summary>
	/// Gets whether there are selected lines and a selected script.
	/// </summary>
	bool HasSelectedLinesAndSelectedScript { get; }

	IReadOnlyArray<ITranscriptLineViewModel> TranscriptLines { get; }

	ITranscriptLineViewModel TranscriptTopLine { get; set; }

	bool HasActiveDeposition { get; }
	#endregion

	#region Methods
	/// <summary>
	/// With includePageLine true the copied text carries each line's page and line reference; false
	/// copies the text alone.
	/// </summary>
	void CopySelectedText(bool includePageLine);

	/// <summary>
	/// Navigates to the page specified in the GoTo text box.
	/// </summary>
	void GoToSelectedPage();

	/// <summary>
	/// Same names as the find methods on ITranscriptViewModel, reached through Transcript; keep
	/// both in step when changing search behaviour.
	/// </summary>
	void FindNext();

	void FindPrevious();

	void Find();

	/// <summary>
	/// <para>Converts the highlighted selection to a video.</para>
	/// </summary>
	Task PublishSelectionAsVideo();

	/// <summary>
	/// Tries to get the selection of lines and the deposition that contains the lines.
	/// </summary>
	bool TryGetSelection(out IReadOnlyArray<ITranscriptLineViewModel> lines, out Deposition deposition);

	/// <summary>
	/// <para>Adds the selection to the current scene.</para>
	/// </summary>
	Task<ISceneRecord> AddSelection();

	/// <summary>
	/// <para>Adds the selection to the current scene.</para>
	/// </summary>
	Task<ISceneRecord> AddSelection(bool scrollTo);
	#endregion
}
