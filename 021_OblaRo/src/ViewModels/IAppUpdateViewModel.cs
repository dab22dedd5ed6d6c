using OblaRo.Collections;
using OblaRo.Models;

namespace OblaRo.ViewModels;

/// <summary>
/// A contract for a view model with a view that presents the user with the available updates of the application.
/// </summary>
public interface IAppUpdateViewModel : IDialogViewModel
{
	/// <summary>
	/// Whether an update is available.
	/// </summary>
	bool HasAppUpdate { get; }

	/// <summary>
	/// The update the user has selected.
	/// </summary>
	AppUpdate SelectedAppUpdate { get; set; }

	/// <summary>
	/// The collection of available updates.
	/// </summary>
	IReadOnlyArray<AppUpdate> AppUpdates { get; set; }

	/// <summary>
	/// Whether the selected update is to be suppressed.
	/// </summary>
	bool SuppressSelectedAppUpdate { get; }
}
