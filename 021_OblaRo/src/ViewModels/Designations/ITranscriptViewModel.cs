using OblaRo.Collections;
using OblaRo.Models;

namespace OblaRo.ViewModels.Designations;

/// <summary>
/// Contains the set of transcripts for a deposition.
/// </summary>
public interface ITranscriptViewModel : IViewModel, ICanUndo
{
	/// <summary>
	/// Raised after the transcript moves to another position. Handlers keep their owner reachable
	/// from this view model, so detach them when done.
	/// </summary>
	event EventHandler Navigated;

	#region Properties
	ObservableList<ITranscriptLineViewModel> Lines { get; }

	/// <summary>
	/// Gets or sets the query string.
	/// </summary>
	string SearchText { get; set; }

	/// <summary>
	/// Gets whether there is search text.
	/// </summary>
	bool HasSearchText { get; }

	/// <summary>
	/// Gets or sets whether the search is case-sensitive.
	/// </summary>
	bool IsSearchCaseSensitive { get; set; }

	/// <summary>
	/// Gets or sets whether the search matches whole words only.
	/// </summary>
	bool IsSearchWholeWord { get; set; }

	ObservableList<TranscriptSearchMatch> SearchResults { get; }

	/// <summary>
	/// Gets the search status display string (e.g., "2 of 15" or "No matches").
	/// </summary>
	string SearchStatus { get; }

	/// <summary>
	/// Gets the currently active match.
	/// </summary>
	TranscriptSearchMatch ActiveMatch { get; }

	/// <summary>
	/// Gets whether there is an active match.
	/// </summary>
	bool HasActiveMatch { get; }

	/// <summary>
	/// Gets or sets whether the transcript is editable.
	/// </summary>
	bool IsEditable { get; set; }

	ITranscriptLineViewModel TranscriptTopLine { get; set; }

	/// <summary>
	/// Nullable: null means there is no top position, while TranscriptTopLine holds the line view
	/// model itself.
	/// </summary>
	PageLine? TopLine { get; set; }

	ITranscriptLineViewModel SelectedLine { get; set; }

	/// <summary>
	/// Nullable: null means no page number is set for GoToSelectedPage.
	/// </summary>
	int? SelectedPageNumber { get; set; }

	/// <summary>
	/// Gets whether the step-back find command is the default action (Find Previous).
	/// This affects which command is highlighted with an outline in the context menu.
	/// </summary>
	bool IsFindPreviousDefault { get; set; }

	/// <summary>
	/// Gets the header display string for the default find command.
	/// Returns "Find Previous" when IsFindPreviousDefault is true, otherwise "Find Next".
	/// </summary>
	string FindDefaultLabel { get; }

	/// <summary>
	/// Gets or sets whether the transcript is in replace mode.
	/// </summary>
	bool IsReplaceActive { get; set; }

	/// <summary>
	/// Gets or sets the replace text.
	/// </summary>
	string ReplaceText { get; set; }

	/// <summary>
	/// Gets whether the replace text is not empty.
	/// </summary>
	bool HasReplaceText { get; }
	#endregion

	#region Methods
	/// <summary>
	/// Replaces the whole line set in one call, so any SearchResults, ActiveMatch or SelectedLine
	/// from before may refer to lines that are gone.
	/// </summary>
	void SetLines(IReadOnlyArray<ITranscriptLineViewModel> lines);

	void GoToSelectedPage();

	void FindAll();

	void FindNext();

	void FindPrevious();

	void Find();

	void ClearSearch();

	/// <summary>
	/// Replaces the active match if there is one, otherwise runs FindNext.
	/// </summary>
	void Replace();

	/// <summary>
	/// If there is an active match, replaces it and advances to the next match.
	/// If Find Next has been pressed, just advances to the next match.
	/// </summary>
	void ReplaceAndFindNext();

	/// <summary>
	/// Replaces all search results and clears the stack.
	/// </summary>
	void ReplaceAll();
	#endregion
}
