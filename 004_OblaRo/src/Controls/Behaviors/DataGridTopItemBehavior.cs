/*
 * When the attached TopItem value changes on a DataGrid, the handler takes a snapshot of the
 * grid's items and finds the index one row before that item. It then scrolls the grid's
 * VirtualizingStackPanel to that index and writes the item expected at the bottom of the viewport
 * into the BottomItem attached property. How the snapshot is taken depends on the items source
 * type, and the scroll offset is set both before and after a layout pass.
 */
using System.Windows;
using OblaRo.Collections;
using OblaRo.Extensions;

namespace OblaRo.Controls.Behaviors;

public class DataGridTopItemBehavior
{
    public static readonly DependencyProperty TopItemProperty =
            DependencyProperty.RegisterAttached ("TopItem",
                                                 typeof (object),
                                                 typeof (DataGridTopItemBehavior),
                                                 new UIPropertyMetadata (null,
                                                                         TopItemPropertyChanged));

    public static readonly DependencyProperty BottomItemProperty =
            DependencyProperty.RegisterAttached ("BottomItem",
                                                 typeof (object),
                                                 typeof (DataGridTopItemBehavior),
                                                 new UIPropertyMetadata (null,
                                                                         BottomItemPropertyChanged));

    public static object GetTopItem (DependencyObject obj)
    {
        return obj.GetValue(TopItemProperty);
    }

    public static void SetTopItem (DependencyObject obj, object value)
    {
        obj.SetValue (TopItemProperty, value);
    }

    public static object GetBottomItem (DependencyObject obj)
    {
        return obj.GetValue(BottomItemProperty);
    }

    public static void SetBottomItem (DependencyObject obj, object value)
    {
        obj.SetValue (BottomItemProperty, value);
    }

    public static void TopItemPropertyChanged (DependencyObject o, DependencyPropertyChangedEventArgs e)
    {
        // BottomItem falls back to the new top item when no bottom item is computed below.
        var topItem = e.NewValue;

        var bottomItem = e.NewValue;

        int topIndex    = 0,
            boundsOffet = 1;
        var dataGrid = o as System.Windows.Controls.DataGrid;

        if (dataGrid == null)
        {
            return;
        }

        System.Collections.IList? allItems = null;

        var itemsSource = dataGrid.ItemsSource;

        if (itemsSource is IHasReadOnly)
        {
            allItems = itemsSource.OfType<object>()
                                  .ToReadOnly()
                                  .ToArray();
        }
        else if (itemsSource is System.Collections.IList list)
        {
            // The copy is made while holding TimedLocker on the list's SyncRoot.
            using (TimedLocker.Lock(list.SyncRoot))
            {
                allItems = list.ToArray<object>();
            }
        }
        else if (itemsSource != null)
        {
            try
            {
                allItems = itemsSource.ToArray<object>();
            }
            catch (System.IndexOutOfRangeException)
            {
                // This happens when the items source is modified while enumerating.
                allItems = Array.Empty<object>();
            }
        }

        if (topItem is not null && allItems is not null)
        {
            if (allItems.Count > 0)
            {
                // IndexOf returns -1 for a missing item, giving Max(0, -2) = 0. An item at index 7
                // gives topIndex 6, so one row shows above it.
                topIndex = Math.Max(0, allItems.IndexOf(topItem) - boundsOffet);
            }

            if (topIndex < 0 || topIndex >= allItems.Count)
            {
                topIndex = 0;
            }
        }

        // Without the panel, the method returns before scrolling, and BottomItem is left
        // unchanged.
        if (!dataGrid.TryFindVisualChild<System.Windows.Controls.VirtualizingStackPanel>(out var verticalStackPanel))
        {
            return;
        }

        if (allItems is { Count: > 0 } && dataGrid.TryFindVisualChild<System.Windows.Controls.ScrollViewer>(out var scrollViewer))
        {
            // The viewport height is treated as a row count. For example, a height of 20 with
            // boundsOffet 1 gives a delta of 18.
            var bottomIndexDelta = Math.Max (0, (int)scrollViewer.ViewportHeight - 1 - boundsOffet);

            var unsafeBottomIndex = topIndex + bottomIndexDelta;
            // With topIndex 5 and 10 items, the unsafe index 23 is constrained to the range 0 to
            // 9, giving 9.
            var finalBottomIndex = unsafeBottomIndex.Constrain (0, allItems.Count - 1);

            bottomItem = allItems[finalBottomIndex];
        }

        verticalStackPanel.SetVerticalOffset ((double)topIndex);

        // The offset is applied again after the layout update so the scroll position holds once
        // layout has run.
        dataGrid.UpdateLayoutSafe();

        verticalStackPanel.SetVerticalOffset ((double)topIndex);


        SetBottomItem (dataGrid, bottomItem);
    }

    public static void BottomItemPropertyChanged (DependencyObject o, DependencyPropertyChangedEventArgs e)
    {
    }
}
