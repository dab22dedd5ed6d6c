// Stand-in for gong-wpf-dragdrop (not served here): a drag that starts at the mouse press on a drag
// source. The items dragged are the selected items when the pressed item is selected, else that item.
using System.Collections;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;

namespace GongSolutions.Wpf.DragDrop;

/// <summary>
/// Records a drag's source from a mouse press, with fewer members than gong-wpf-dragdrop's
/// DragInfo, which also gives the press point inside the dragged item, the source group, flow
/// direction and copy key state.
/// </summary>
public class DragInfo : IDragInfo
{
	public DragInfo(object sender, MouseButtonEventArgs e)
	{
		VisualSource = (UIElement)sender;
		MouseButton = e.ChangedButton;
		DragStartPosition = e.GetPosition(VisualSource);
		DataFormat = DragDrop.DataFormat;
		SourceItems = Array.Empty<object>();

		if (sender is not ItemsControl itemsControl)
		{
			SourceItem = (sender as FrameworkElement)?.DataContext;
			SourceItems = SourceItem is null ? SourceItems : new[] { SourceItem };
			return;
		}

		if (ItemsHelper.FindContainer(itemsControl, e.OriginalSource as DependencyObject) is not var (owner, container))
			return;

		VisualSourceItem = container;
		SourceItem = owner.ItemContainerGenerator.ItemFromContainer(container);
		SourceCollection = ItemsHelper.CollectionOf(owner);
		SourceIndex = owner.ItemContainerGenerator.IndexFromContainer(container);

		var selected = owner switch
		{
			MultiSelector multi when multi.SelectedItems.Contains(SourceItem) => multi.SelectedItems.Cast<object>().ToList(),
			ListBox list when list.SelectedItems.Contains(SourceItem) => list.SelectedItems.Cast<object>().ToList(),
			_ => null
		};
		SourceItems = selected ?? (IEnumerable)new[] { SourceItem };
	}

	public object? Data { get; set; }

	public DataFormat DataFormat { get; set; }

	public object? DataObject { get; set; }

	public Func<DependencyObject, object, DragDropEffects, DragDropEffects>? DragDropHandler { get; set; }

	public DragDropEffects Effects { get; set; }

	public Point DragStartPosition { get; }

	public MouseButton MouseButton { get; }

	public IEnumerable? SourceCollection { get; }

	public int SourceIndex { get; } = -1;

	public object? SourceItem { get; }

	public IEnumerable SourceItems { get; }

	public UIElement VisualSource { get; }

	public UIElement? VisualSourceItem { get; }
}
