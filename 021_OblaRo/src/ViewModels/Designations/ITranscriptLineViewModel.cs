using OblaRo.Models;
using OblaRo.Media;
using OblaRo.Drawing;
using OblaRo.Transcripts;

namespace OblaRo.ViewModels.Designations;

/// <summary>
/// View model for a single transcript line.
/// </summary>
public interface ITranscriptLineViewModel : IItemViewModel<TranscriptLine>, ISelectable
{
	/// <summary>
	/// Raised when the line's match info changes (active match or match state).
	/// Views can subscribe to apply/remove styling without polling.
	/// </summary>
	event EventHandler MatchInfoChanged;

	#region Properties
	int LineIndex { get; set; }

	string Page { get; }

	string PageLine { get; }

	bool ForcePageNumber { get; set; }

	bool HasPause { get; }

	bool IsFirstInSelection { get; set; }

	bool IsFirstInSegment { get; set; }

	bool IsActiveDesignation { get; set; }

	bool HasHighlighter { get; }

	Highlighter Highlighter { get; set; }

	Deposition Deposition { get; }

	DepositionSegment Segment { get; set; }

	Designation Designation { get; set; }

	Link Link { get; set; }

	bool IsTextModified { get; set; }

	bool IsSynced { get; }

	bool IsSyncModified { get; }

	TranscriptLineSyncInfo SyncInfo { get; set; }

	TranscriptSearchMatchInfo MatchInfo { get; set; }
	#endregion

	#region Methods
	/// <summary>
	/// Takes no property name, so it signals a change to the line as a whole; call it after
	/// altering line data outside the setters.
	/// </summary>
	void RaisePropertyChanged();

	/// <summary>
	/// The wrapToNextLine argument is optional, and with the null default the search is given no
	/// following line to continue into.
	/// </summary>
	bool TryFindText(string text, bool isCaseSensitive, bool isWholeWord, ITranscriptLineViewModel wrapToNextLine = null);

	ITranscriptLineViewModel Clone(bool cloneItem, bool deepCopy);

	/// <summary>
	/// Updates the page number and line number from a PageLine value.
	/// Writes Page and UntimedLine directly onto the line's Data.
	/// </summary>
	void SetPageLine(PageLine pageLine);
	#endregion
}
