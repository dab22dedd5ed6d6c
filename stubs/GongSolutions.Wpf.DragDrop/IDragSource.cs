// Stand-in for gong-wpf-dragdrop (not served here): what an element marked IsDragSource asks when
// a drag starts from it, and tells when it ends.
using System.Windows;

namespace GongSolutions.Wpf.DragDrop;

public interface IDragSource
{
	/// <summary>Fills in the data and allowed effects of the drag; no drag runs without data.</summary>
	void StartDrag(IDragInfo dragInfo);

	bool CanStartDrag(IDragInfo dragInfo);

	/// <summary>The drag was dropped on a drop target of this application.</summary>
	void Dropped(IDropInfo dropInfo);

	void DragDropOperationFinished(DragDropEffects operationResult, IDragInfo dragInfo);

	/// <summary>The drag ended without a drop.</summary>
	void DragCancelled();

	/// <summary>Returns true when the exception thrown by the drag was dealt with.</summary>
	bool TryCatchOccurredException(Exception exception);
}
