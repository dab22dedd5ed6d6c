// Stand-in for gong-wpf-dragdrop (not served here): a drag that starts from a drag source.
using System.Collections;
using System.Windows;
using System.Windows.Input;

namespace GongSolutions.Wpf.DragDrop;

public interface IDragInfo
{
	/// <summary>The data dragged, set by the drag handler.</summary>
	object? Data { get; set; }

	/// <summary>The format the data is carried in; the library's format unless set.</summary>
	DataFormat DataFormat { get; set; }

	/// <summary>The data object handed to the drag; one carrying Data in DataFormat unless set.</summary>
	object? DataObject { get; set; }

	/// <summary>Runs the drag instead of System.Windows.DragDrop.DoDragDrop when set.</summary>
	Func<DependencyObject, object, DragDropEffects, DragDropEffects>? DragDropHandler { get; set; }

	/// <summary>The effects the drag allows, set by the drag handler.</summary>
	DragDropEffects Effects { get; set; }

	Point DragStartPosition { get; }

	MouseButton MouseButton { get; }

	/// <summary>The collection the dragged items come from.</summary>
	IEnumerable? SourceCollection { get; }

	int SourceIndex { get; }

	/// <summary>The item under the mouse when the drag started.</summary>
	object? SourceItem { get; }

	/// <summary>The items dragged: the selected items when the item under the mouse is selected.</summary>
	IEnumerable SourceItems { get; }

	UIElement VisualSource { get; }

	UIElement? VisualSourceItem { get; }
}
