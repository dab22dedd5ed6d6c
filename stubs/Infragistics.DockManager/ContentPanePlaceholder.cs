// Stand-in for Infragistics' WPF dock manager (not served here): keeps the docked slot of a pane
// that floats, so docking it again puts it back there. It takes no room in the layout.
using System.Windows;

namespace Infragistics.Windows.DockManager;

public class ContentPanePlaceholder : FrameworkElement
{
	internal ContentPanePlaceholder(ContentPane pane)
	{
		Pane = pane;
		Visibility = Visibility.Collapsed;
	}

	/// <summary>The pane whose slot this keeps.</summary>
	public ContentPane Pane { get; }
}
