// Stand-in for gong-wpf-dragdrop (not served here): a drag over, or dropped on, a drop target.
using System.Collections;
using System.Windows;

namespace GongSolutions.Wpf.DragDrop;

public interface IDropInfo
{
	/// <summary>The dragged data: the drag's Data for a drag of this application, else the data object.</summary>
	object? Data { get; }

	/// <summary>The drag, when it started in this application.</summary>
	IDragInfo? DragInfo { get; }

	/// <summary>The mouse position in the visual target.</summary>
	Point DropPosition { get; }

	/// <summary>Set by the drop handler to have dropping onto an item count, not only between items.</summary>
	bool AcceptChildItem { get; set; }

	/// <summary>The adorner type shown on the target (derived from DropTargetAdorner), or null for none.</summary>
	Type? DropTargetAdorner { get; set; }

	DragDropEffects Effects { get; set; }

	string? EffectText { get; set; }

	int InsertIndex { get; }

	RelativeInsertPosition InsertPosition { get; }

	bool IsSameDragDropContextAsSource { get; }

	DragDropKeyStates KeyStates { get; }

	/// <summary>The collection of the items control the item under the mouse belongs to.</summary>
	IEnumerable? TargetCollection { get; }

	/// <summary>The item under the mouse, or null.</summary>
	object? TargetItem { get; }

	UIElement VisualTarget { get; }

	UIElement? VisualTargetItem { get; }
}
