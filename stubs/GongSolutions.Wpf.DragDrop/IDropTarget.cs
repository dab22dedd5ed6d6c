// Stand-in for gong-wpf-dragdrop (not served here): what an element marked IsDropTarget asks while
// a drag is over it, and when it is dropped.
namespace GongSolutions.Wpf.DragDrop;

public interface IDropTarget
{
	void DragEnter(IDropInfo dropInfo);

	/// <summary>Sets the effects (and the adorner) the drop would have here; None refuses it.</summary>
	void DragOver(IDropInfo dropInfo);

	void DragLeave(IDropInfo dropInfo);

	void Drop(IDropInfo dropInfo);
}
