using OblaRo.Devices;
using OblaRo.Models;

namespace OblaRo.ViewModels.Designations;

/// <summary>
/// Displays a queue of depositions that need transcripts synced and activated for ProSync.
/// </summary>
public interface IProSyncQueueViewModel : IWindowViewModel, IHasDisplay
{
	#region Properties
	/// <summary>
	/// Gets the store model for checking licenses, wallet, and failed activations.
	/// </summary>
	IAutoSyncStoreViewModel StoreModel { get; }

	/// <summary>
	/// Gets the queue items.
	/// </summary>
	OblaRo.Collections.ObservableList<IProSyncQueueItemViewModel> Items { get; }

	/// <summary>
	/// Gets or sets the selected item.
	/// </summary>
	IProSyncQueueItemViewModel SelectedItem { get; set; }

	/// <summary>
	/// Gets the deposition filter options.
	/// </summary>
	OblaRo.Collections.IReadOnlyArray<RecordOption<Deposition>> Depositions { get; }

	/// <summary>
	/// Gets or sets the filter by deposition ID (empty and NoneID = all).
	/// </summary>
	string DepositionFilter { get; set; }

	/// <summary>
	/// Gets whether the queue is currently running.
	/// </summary>
	bool IsRunning { get; }
	#endregion

	#region Methods
	/// <summary>
	/// Refreshes the queue items from the deposition tree.
	/// </summary>
	Task Refresh();

	/// <summary>
	/// Resets all filter options to defaults.
	/// </summary>
	void ResetFilters();
	#endregion
}
