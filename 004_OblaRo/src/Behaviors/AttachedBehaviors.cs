using System.Windows;

namespace OblaRo.Behaviors;

/// <summary>
/// Attached properties the views set on their elements.
/// </summary>
public static class AttachedBehaviors
{
    /// <summary>
    /// The view model an element is bound for; the viewer's toolbars set it.
    /// </summary>
    public static readonly DependencyProperty BoundViewProperty = DependencyProperty.RegisterAttached(
        "BoundView", typeof(object), typeof(AttachedBehaviors), new PropertyMetadata(null));

    public static object GetBoundView(DependencyObject element) => element.GetValue(BoundViewProperty);

    public static void SetBoundView(DependencyObject element, object value) => element.SetValue(BoundViewProperty, value);
}
