namespace OblaRo.Windows.Controls;

/// <summary>
///   Describes the interface of an object that may enter an edit mode.
/// </summary>
public interface IEditable
{
	/// <summary>
	///   Occurs when the object requests to be edited.
	/// </summary>
	event RequestEditEventHandler? RequestEdit;
}
