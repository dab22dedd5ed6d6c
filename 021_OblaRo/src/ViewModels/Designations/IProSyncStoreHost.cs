using OblaRo.Collections;
using OblaRo.Models;
using OblaRo.Services;

namespace OblaRo.ViewModels.Designations;

/// <summary>
/// Minimal host interface for the ProSync store viewmodel.
/// Works for both PRO and wallet-only users.
/// </summary>
public interface IProSyncStoreHost
{
	/// <summary>
	/// Gets whether the user is wallet-only (no PRO license).
	/// </summary>
	bool IsWalletOnly { get; }

	/// <summary>
	/// Gets the currently selected deposition.
	/// </summary>
	Deposition SelectedDeposition { get; }

	/// <summary>
	/// Gets or sets the override visibility for the ProSync store panel.
	/// </summary>
	bool? IsProSyncStoreVisibleOverride { get; set; }

	/// <summary>
	/// Gets the total segment count.
	/// </summary>
	int SegmentCount { get; }

	/// <summary>
	/// Gets the deposition IDs that should be activated for syncing.
	/// </summary>
	IReadOnlyList<ProSyncActivationRequest> GetActivationRequests();

	/// <summary>
	/// Automatically saves all designations before activating.
	/// </summary>
	Task<IReadOnlyList<ProSyncActivationRequest>> SaveForActivation();

	/// <summary>
	/// Reports which depositions were successfully activated.
	/// </summary>
	Task ReportActivationResults(IReadOnlyList<ProSyncActivationResult> results);
}
