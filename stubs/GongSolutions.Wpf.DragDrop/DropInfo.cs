// Stand-in for gong-wpf-dragdrop (not served here): a drag over a drop target, worked out from the
// mouse position: the item container under it, the item's collection and index, and whether the
// mouse is in the first or second half of the item (and in its middle half).
using System.Collections;
using System.Windows;
using System.Windows.Controls;

namespace GongSolutions.Wpf.DragDrop;

public class DropInfo : IDropInfo
{
	public DropInfo(object sender, DragEventArgs e, IDragInfo? dragInfo)
	{
		VisualTarget = (UIElement)sender;
		DragInfo = dragInfo;
		KeyStates = e.KeyStates;
		DropPosition = e.GetPosition(VisualTarget);
		Effects = e.Effects;

		var format = dragInfo?.DataFormat.Name ?? DragDrop.DataFormat.Name;
		// Here the flag only tells whether the drag began in this application and the data carries
		// its format. gong-wpf-dragdrop compares the DragDropContext of the source and the target.
		IsSameDragDropContextAsSource = dragInfo is not null && e.Data.GetDataPresent(format);
		Data = IsSameDragDropContextAsSource ? e.Data.GetData(format) : e.Data;

		if (sender is not ItemsControl itemsControl)
		{
			TargetItem = (sender as FrameworkElement)?.DataContext;
			return;
		}

		TargetCollection = ItemsHelper.CollectionOf(itemsControl);
		InsertIndex = itemsControl.Items.Count;

		var hit = itemsControl.InputHitTest(DropPosition) as DependencyObject;
		if (ItemsHelper.FindContainer(itemsControl, hit) is not var (owner, container))
			return;

		VisualTargetItem = container;
		TargetItem = owner.ItemContainerGenerator.ItemFromContainer(container);
		TargetCollection = ItemsHelper.CollectionOf(owner);

		var index = owner.ItemContainerGenerator.IndexFromContainer(container);
		var position = e.GetPosition(container);
		var size = container.RenderSize;
		var horizontal = ItemsHelper.IsHorizontal(container);
		var offset = horizontal ? position.X : position.Y;
		var length = horizontal ? size.Width : size.Height;

		InsertPosition = offset > length / 2 ? RelativeInsertPosition.AfterTargetItem : RelativeInsertPosition.BeforeTargetItem;
		if (offset > length / 4 && offset < length * 3 / 4)
			InsertPosition |= RelativeInsertPosition.TargetItemCenter;
		InsertIndex = InsertPosition.HasFlag(RelativeInsertPosition.AfterTargetItem) ? index + 1 : index;
	}

	public object? Data { get; }

	public IDragInfo? DragInfo { get; }

	public Point DropPosition { get; }

	public bool AcceptChildItem { get; set; }

	public Type? DropTargetAdorner { get; set; }

	public DragDropEffects Effects { get; set; }

	public string? EffectText { get; set; }

	public int InsertIndex { get; }

	public RelativeInsertPosition InsertPosition { get; }

	public bool IsSameDragDropContextAsSource { get; }

	public DragDropKeyStates KeyStates { get; }

	public IEnumerable? TargetCollection { get; }

	public object? TargetItem { get; }

	public UIElement VisualTarget { get; }

	public UIElement? VisualTargetItem { get; }
}
