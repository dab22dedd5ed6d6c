using System.Windows;
using System.Windows.Controls;

namespace OblaRo.ViewResources;

/// <summary>
/// Styles the views name in code form.
/// </summary>
public static class Styles
{
    /// <summary>
    /// A text label inside a toolbar, centred on the toolbar's buttons.
    /// </summary>
    public static Style ToolBarLabelControl { get; } = CreateToolBarLabelControl();

    private static Style CreateToolBarLabelControl()
    {
        var style = new Style(typeof(TextBlock));
        style.Setters.Add(new Setter(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center));
        style.Setters.Add(new Setter(FrameworkElement.MarginProperty, new Thickness(4, 0, 4, 0)));
        style.Seal();
        return style;
    }
}
