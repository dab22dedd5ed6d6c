using OblaRo.Logging;

namespace OblaRo.ViewModels.Diagnostics;

/// <summary>
/// Log dockable view model.
/// A viewer of all the internal log records.
/// </summary>
public interface ILogViewModel : IDockableViewModel
{
	#region Methods
	/// <summary>
	/// Toggles, so calling twice with the same level restores the previous filter.
	/// </summary>
	void ToggleFilter(LogLevel level);
	#endregion
}
