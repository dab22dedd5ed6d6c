namespace OblaRo.ViewModels.Designations;

/// <summary>
/// Status of an item in the ProSync queue.
/// </summary>
public enum ProSyncQueueItemStatus
{
	/// <summary>
	/// Values are explicit, so stored or compared statuses keep their meaning if members are
	/// reordered.
	/// </summary>
	NotEnabled = 0,
	WaitingToSync = 1,
	Syncing = 2,
	Paused = 3,
	Synced = 4,
	Failed = 5
}
