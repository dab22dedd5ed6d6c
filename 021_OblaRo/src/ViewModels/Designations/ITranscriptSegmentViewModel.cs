using OblaRo.Media;
using OblaRo.Models;
using OblaRo.Transcripts;

namespace OblaRo.ViewModels.Designations;

/// <summary>
/// View model for a deposition segment representing a media file.
/// </summary>
public interface ITranscriptSegmentViewModel : IItemViewModel<DepositionSegment>, ISelectable, IEquivalence
{
	/// <summary>
	/// Prepares the segment by reading the media file and populating
	/// segment properties like duration, tracks, and audio levels.
	/// </summary>
	Task PrepareSegment(CancellationToken token = default);

	/// <summary>
	/// Gets whether the media file is stored in the media folder.
	/// </summary>
	bool IsInMediaFolder { get; }

	/// <summary>
	/// Gets whether the duration is set.
	/// </summary>
	bool IsDurationSet { get; }

	/// <summary>
	/// Gets or sets the path to copy from.  This can be set if the file is a symbolic link.
	/// This will require confirmation when saving.
	/// </summary>
	string CopyFromPath { get; set; }

	/// <summary>
	/// Gets or sets the page line range.  If PageLineRange.IsNull is true then the range is not available.
	/// </summary>
	PageLineRange PageLineRange { get; set; }

	/// <summary>
	/// Gets the set of metadata about the audiovisual file.
	/// </summary>
	IAudiovisualInfo Info { get; }

	/// <summary>
	/// TimeSpan has no null state, so an unset duration still reads as a value; check IsDurationSet
	/// and IsDurationValid before relying on it.
	/// </summary>
	TimeSpan Duration { get; }

	/// <summary>
	/// Kept apart from IsDurationSet, so a duration that is set is not taken as valid.
	/// </summary>
	bool IsDurationValid { get; }

	TranscriptSegmentSyncInfo SyncInfo { get; set; }
}
