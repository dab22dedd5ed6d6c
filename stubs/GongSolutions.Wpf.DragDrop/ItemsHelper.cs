// Stand-in for gong-wpf-dragdrop (not served here): finds the item container under a point of an
// element, the items control that owns it, and the item and collection behind it.
using System.Collections;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace GongSolutions.Wpf.DragDrop;

internal static class ItemsHelper
{
	/// <summary>The innermost item container at the hit element, inside <paramref name="root"/>.</summary>
	public static (ItemsControl Owner, UIElement Container)? FindContainer(UIElement root, DependencyObject? hit)
	{
		for (var node = hit; node is not null && node != root; node = ParentOf(node))
		{
			if (node is UIElement element && ItemsControl.ItemsControlFromItemContainer(node) is { } owner
				&& owner.ItemContainerGenerator.ItemFromContainer(node) != DependencyProperty.UnsetValue)
			{
				return (owner, element);
			}
		}

		return null;
	}

	public static IEnumerable CollectionOf(ItemsControl owner) => owner.ItemsSource ?? owner.Items;

	/// <summary>True when the owner stacks its items left to right.</summary>
	public static bool IsHorizontal(UIElement container) =>
		VisualTreeHelper.GetParent(container) is StackPanel { Orientation: Orientation.Horizontal }
			or VirtualizingStackPanel { Orientation: Orientation.Horizontal }
			or WrapPanel { Orientation: Orientation.Horizontal };

	private static DependencyObject? ParentOf(DependencyObject node) =>
		node is Visual or System.Windows.Media.Media3D.Visual3D
			? VisualTreeHelper.GetParent(node) ?? LogicalTreeHelper.GetParent(node)
			: LogicalTreeHelper.GetParent(node);
}
