using Microsoft.Xaml.Behaviors;

using OblaRo.Extensions;

using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace OblaRo.Controls.Behaviors;

/// <summary>
/// Adjust toolbar to fill up entire tray.
/// </summary>
public class ToolBarStretchBehavior : Behavior<ToolBar>
{
    public static readonly DependencyProperty IsStretchedProperty =
             DependencyProperty.RegisterAttached("IsStretched", typeof(bool), typeof(ToolBarStretchBehavior), new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.AffectsRender));

    private ToolBarTray _tray;

    public bool IsStretched
    {
        get => (bool)GetValue(IsStretchedProperty);
        set => SetValue(IsStretchedProperty, value);
    }

    public static bool GetIsStretched(ToolBar obj) => (bool)obj.GetValue(ToolBarStretchBehavior.IsStretchedProperty);

    public static void SetIsStretched(ToolBar obj, bool value) => obj.SetValue(ToolBarStretchBehavior.IsStretchedProperty, value);

    protected override void OnAttached()
    {
        base.OnAttached();
        // The tray is looked up once, at attach. If the toolbar is not inside a tray then, no
        // width tracking is set up.
        var tray = this.AssociatedObject?.FindVisualAncestor<ToolBarTray>(t => true, true);
        if (tray is not null)
        {
            // LayoutUpdated fires after every layout pass, not only on resize. The width is
            // therefore recomputed whenever a sibling toolbar changes size.
            tray.LayoutUpdated += this.Tray_LayoutUpdated;
            this._tray = tray;
            this.OnSizeChanged();
        }
    }

    private void Tray_LayoutUpdated(object sender, EventArgs e) => this.OnSizeChanged();

    protected override void OnDetaching()
    {
        base.OnDetaching();
        var tray = this._tray;
        _tray = null;
        if (tray is not null)
        {
            tray.LayoutUpdated -= this.Tray_LayoutUpdated;
        }
    }

    private void OnSizeChanged()
    {
        var toolBar = this.AssociatedObject;
        var tray = this._tray;

        if (toolBar is null || tray is null)
        {
            return;
        }

        // Clear the toolbar's width to allow the others to arrange themselves
        if (!this.IsStretched)
        {
            // NaN is WPF's Auto width.
            toolBar.Width = double.NaN;
            return;
        }

        // Get the tray's dimensions and calculate the desired size of the toolbar
        var width = tray.ActualWidth;
        // Takes the tray width left over after every other toolbar. For example, a tray of 800
        // with others of 300 and 200 leaves 300, and 270 after the padding below.
        foreach (var item in tray.ToolBars)
        {
            if (item != this.AssociatedObject)
            {
                width -= item.ActualWidth;
            }
        }

        // Subtract desired padding, to prevent unnecessary appearance of drop-down menu on right.
        // Also ensure non-negative.
        width = width - 30;

        // A negative Width is invalid in WPF and throws, so a crowded tray gets 0 instead.
        toolBar.Width = Math.Max(0, width);
    }
}
