namespace OblaRo.Windows.Controls;

/// <summary>
///   Describes the property of an object that needs to be edited.
/// </summary>
public enum RequestEditEvent
{
	StartEditMode,
	/// <summary>
	/// Fallback for edit requests that match no known property.
	/// </summary>
	Unknown
}
