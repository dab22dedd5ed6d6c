// Stand-in for gong-wpf-dragdrop (not served here): where the mouse is against the item under it.
namespace GongSolutions.Wpf.DragDrop;

[Flags]
public enum RelativeInsertPosition
{
	None = 0,
	BeforeTargetItem = 1,
	AfterTargetItem = 2,

	/// <summary>In the middle half of the item, where a drop goes onto it.</summary>
	TargetItemCenter = 4
}
