namespace OblaRo.ViewModels;

/// <summary>
/// A contract for a view model with a contextual menu view.
/// </summary>
public interface IContextualMenuViewModel : IViewModel
{
	/// <summary>
	/// Prepares the menu before it is shown.
	/// </summary>
	/// <returns><see langword="true"/> if the menu is to be shown, <see langword="false"/> otherwise.</returns>
	bool PrepareForShow();

	/// <summary>
	/// The view model the menu acts upon.
	/// </summary>
	IViewModel Target { get; }
}
