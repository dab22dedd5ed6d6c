using System.Windows;
using System.Windows.Controls;
using Microsoft.Xaml.Behaviors;

namespace OblaRo.Controls.Behaviors;

/// <summary>
/// Sizes a RowDefinition to ItemHeight * ItemCount + Padding. It also resizes the parent grid's
/// first row to take the remaining height.
/// </summary>
public class GridAggregateRowHeightBehavior : Behavior<RowDefinition>
{
    public static readonly DependencyProperty ItemCountProperty =
            DependencyProperty.Register ("ItemCount",
                                         typeof (int?),
                                         typeof (GridAggregateRowHeightBehavior),
                                         new UIPropertyMetadata (null,
                                                                 HandlePropertyChanged));

    public static readonly DependencyProperty ItemHeightProperty =
            DependencyProperty.Register ("ItemHeight",
                                         typeof (double),
                                         typeof (GridAggregateRowHeightBehavior),
                                         new UIPropertyMetadata (0.0,
                                                                 HandlePropertyChanged));

    public static readonly DependencyProperty PaddingProperty =
            DependencyProperty.Register ("Padding",
                                         typeof (double),
                                         typeof (GridAggregateRowHeightBehavior),
                                         new UIPropertyMetadata (0.0,
                                                                 HandlePropertyChanged));

    public double ItemHeight
    {
        get => (double)this.GetValue (ItemHeightProperty);
        set => this.SetValue (ItemHeightProperty, value);
    }

    public int? ItemCount
    {
        get => (int?)this.GetValue (ItemCountProperty);
        set => this.SetValue (ItemCountProperty, value);
    }

    public double Padding
    {
        get => (double)this.GetValue (PaddingProperty);
        set => this.SetValue (PaddingProperty, value);
    }

    private void UpdateHeight()
    {
        var row = this.AssociatedObject;

        if (row == null)
        {
            return;
        }

        // A null count counts as zero, leaving only the padding.
        var itemCount = this.ItemCount.GetValueOrDefault();

        // E.g. ItemHeight 24, 3 items, Padding 8 gives 80.
        var totalHeight = this.ItemHeight * itemCount + this.Padding;

        if (row.Parent is System.Windows.Controls.Grid grid)
        {
            // Recompute once layout gives the grid a size, and whenever it changes.
            grid.SizeChanged -= this.HandleGridSizeChanged;
            grid.SizeChanged += this.HandleGridSizeChanged;

            // Set first row to fill remainder of grid height

            var firstDef = grid.RowDefinitions.FirstOrDefault();

            // Calculate height needed for other rows
            var heightUsedByOtherRows = 0.0;

            // The first row and this row are excluded. ActualHeight comes from the last layout
            // pass.
            foreach (var rDef in grid.RowDefinitions.Skip (1))
            {
                if (rDef != row)
                {
                    heightUsedByOtherRows += rDef.ActualHeight;
                }
            }

            var gridHeight = grid.ActualHeight;

            // Before layout, or with no rows, the grid splits 10* to 1*, keeping the aggregate row
            // small.
            if (firstDef == null || gridHeight <= 0)
            {
                if (firstDef != null)
                {
                    firstDef.Height = new GridLength (10, GridUnitType.Star);
                }

                totalHeight = 1; // Collapse aggregate row
            }
            else
            {
                // E.g. grid 400, total 80, other rows 40 gives a first row of 280*, so 280:80
                // shares the 360 left. The minimum of 1 keeps the star positive when the rows
                // exceed the grid.
                var firstDefHeight = Math.Max (1, gridHeight - totalHeight - heightUsedByOtherRows);
                firstDef.Height = new GridLength (firstDefHeight, GridUnitType.Star);
            }
        }

        // Also a star value, so its share matches the first row's ratio. If this row is itself the
        // first row, this overwrites the value set above.
        row.Height = new GridLength (totalHeight, GridUnitType.Star);
    }

    protected override void OnAttached()
    {
        base.OnAttached();
        // Property values may be set before attaching. Changes before then return early because
        // there is no row.
        this.UpdateHeight();
    }

    protected override void OnDetaching()
    {
        if (this.AssociatedObject?.Parent is System.Windows.Controls.Grid grid)
        {
            grid.SizeChanged -= this.HandleGridSizeChanged;
        }

        base.OnDetaching();
    }

    private void HandleGridSizeChanged (object sender, SizeChangedEventArgs e)
    {
        this.UpdateHeight();
    }

    /// <summary>
    ///   Called when [property changed].
    /// </summary>
    /// <param name = "e">The <see cref = "System.Windows.DependencyPropertyChangedEventArgs" /> instance containing the event data.</param>
    public static void HandlePropertyChanged (DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        (d as GridAggregateRowHeightBehavior)?.UpdateHeight();
    }

    /// <summary>
    ///   Gets the Item count.
    /// </summary>
    /// <param name = "obj">The object.</param>
    /// <returns>Item count.</returns>
    public static int? GeItemCount (DependencyObject obj)
    {
        return (int?)obj.GetValue (ItemCountProperty);
    }

    /// <summary>
    ///   Sets the Item count.
    /// </summary>
    /// <param name = "obj">The object.</param>
    /// <param name = "value">The value.</param>
    public static void SetItemCount (DependencyObject obj, int? value)
    {
        obj.SetValue (ItemCountProperty, value);
    }

    /// <summary>
    ///   Gets the Padding.
    /// </summary>
    /// <param name = "obj">The object.</param>
    /// <returns>Padding.</returns>
    public static double GetPadding (DependencyObject obj)
    {
        return (double)obj.GetValue (PaddingProperty);
    }

    /// <summary>
    ///   Sets the Padding.
    /// </summary>
    /// <param name = "obj">The object.</param>
    /// <param name = "value">The value.</param>
    public static void SetPadding (DependencyObject obj, double value)
    {
        obj.SetValue (PaddingProperty, value);
    }

    /// <summary>
    ///   Gets the Item Height.
    /// </summary>
    /// <param name = "obj">The object.</param>
    public static double GetItemHeight (DependencyObject obj)
    {
        return (double)obj.GetValue (ItemHeightProperty);
    }

    /// <summary>
    ///   Sets the item height.
    /// </summary>
    /// <param name = "obj">The object.</param>
    /// <param name = "value">The value.</param>
    public static void SetItemHeight (DependencyObject obj, double value)
    {
        obj.SetValue (ItemHeightProperty, value);
    }
}
