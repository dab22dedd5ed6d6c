/*
 * Describes a selectable item view model over an IMediaRecord, carrying a category and source
 * category, media type, display and original names, an optional duration and highlighter colour,
 * flags for missing, auto-remapped or unsynched files, and two clipboard-copy actions.
 */
using OblaRo.Models;
using OblaRo.Media;
using OblaRo.Drawing;

namespace OblaRo.ViewModels.MediaTrees;

public interface IMediaSummaryItemViewModel : IItemViewModel<IMediaRecord>, ISelectable
{
	void CopyDurationToClipboard();

	void CopyToClipboard();

	#region Properties
	MediaSummaryCategory Category { get; set; }

	MediaSummaryCategory SourceCategory { get; set; }

	MediaType MediaType { get; set; }

	string DisplayName { get; set; }

	bool HasDuration { get; }

	TimeSpan? Duration { get; set; }

	bool IsTotal { get; set; }

	bool HasHighlighterColor { get; }

	Color? HighlighterColor { get; set; }

	bool IsFileMissing { get; set; }

	bool IsUnsynchedTranscript { get; set; }

	bool IsFileAutoRemapped { get; set; }

	string OriginalName { get; set; }
	#endregion
}
