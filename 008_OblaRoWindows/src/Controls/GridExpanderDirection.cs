namespace OblaRo.Windows.Controls;

/// <summary>
///   Describes the potential directions during the expansion of a grid.
/// </summary>
public enum GridExpanderDirection
{
	/// <summary>
	/// Default value, meaning the grid does not expand.
	/// </summary>
	None,
	Next,
	Previous
}
