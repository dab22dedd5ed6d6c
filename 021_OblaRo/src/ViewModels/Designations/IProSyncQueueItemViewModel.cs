using OblaRo.Models;
using OblaRo.Services;
using OblaRo.Threading;
using OblaRo.Transcripts;

namespace OblaRo.ViewModels.Designations;

/// <summary>
/// Represents a single deposition or linked group in the ProSync queue.
/// </summary>
public interface IProSyncQueueItemViewModel : IViewModel, ICanUndo
{
	/// <summary>
	/// Raised when this item changes. The item holds a reference to each handler, so a subscriber
	/// that outlives the item in the queue should detach, or the item keeps it reachable.
	/// </summary>
	event EventHandler Changed;

	/// <summary>
	/// A separate event from Changed, so listeners that only care about new media files can
	/// subscribe to this alone.
	/// </summary>
	event EventHandler MediaAdded;

	#region Properties
	/// <summary>
	/// Gets the deposition being synced.
	/// </summary>
	Deposition Deposition { get; }

	/// <summary>
	/// Gets the segments.
	/// </summary>
	OblaRo.Collections.ObservableList<ITranscriptSegmentViewModel> Segments { get; }

	/// <summary>
	/// Gets or sets the selected segment.
	/// </summary>
	ITranscriptSegmentViewModel SelectedSegment { get; set; }

	/// <summary>
	/// Gets the current ProSync queue status.
	/// </summary>
	ProSyncQueueItemStatus Status { get; }

	/// <summary>
	/// Gets the execution status for this queue item.
	/// </summary>
	IExecutionStatus ExecutionStatus { get; }

	/// <summary>
	/// Gets whether this item is activated for ProSync.
	/// </summary>
	bool IsActivated { get; }

	/// <summary>
	/// Gets whether this item is locked (completed with no pending activation).
	/// </summary>
	bool IsLocked { get; }

	/// <summary>
	/// Gets whether there are unsaved activation checkbox changes.
	/// </summary>
	bool HasUnsavedChanges { get; }

	/// <summary>
	/// Gets the strict-timing duration (presentation time + pauses).
	/// </summary>
	decimal ChargeHours { get; }

	/// <summary>
	/// Gets the error message if activation failed.
	/// </summary>
	string ActivationError { get; }
	#endregion

	#region Methods
	/// <summary>
	/// Loads segments from the deposition.
	/// </summary>
	Task Load();

	/// <summary>
	/// Saves segment changes back to the deposition.
	/// </summary>
	Task Save();

	/// <summary>
	/// Probes media files and updates the status indicator.
	/// </summary>
	Task RefreshStatus();

	/// <summary>
	/// Opens a file browser to add media files, then imports and syncs transcripts.
	/// </summary>
	Task AddVideos();

	/// <summary>
	/// Removes the selected video segment.
	/// </summary>
	Task RemoveVideo(ITranscriptSegmentViewModel segment);

	/// <summary>
	/// Moves the selected video segment up in the order.
	/// </summary>
	void MoveVideoUp(ITranscriptSegmentViewModel segment);

	/// <summary>
	/// Moves the selected video segment down in the order.
	/// </summary>
	void MoveVideoDown(ITranscriptSegmentViewModel segment);

	/// <summary>
	/// Called when a transcript sync job begins for this item.
	/// </summary>
	void OnSyncStarted(ITranscriptSyncJob job);

	/// <summary>
	/// Called when a transcript sync job ends for this item.
	/// </summary>
	void OnSyncEnded();

	/// <summary>
	/// Marks this item as failed (e.g., exception during activation).
	/// </summary>
	void SetFailed(string message);

	/// <summary>
	/// Marks this item as failed during activation (protobuf pack error, etc.).
	/// </summary>
	void SetActivationFailed(string message);

	/// <summary>
	/// Returns the strict-timing duration: presentation time + sum of
	/// StartPause+EndPause for lines in their first page occurrence.
	/// </summary>
	TimeSpan GetStrictDuration();
	#endregion
}
