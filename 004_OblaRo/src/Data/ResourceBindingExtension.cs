namespace OblaRo.Data;

using System;
using System.Windows;

/// <summary>
/// Takes the resource key a <see cref="MultiResourceBindingExtension"/> computes, paired with its
/// target property, and points that property of the element at the resource.
/// </summary>
public static class ResourceBindingExtension
{
    public static readonly DependencyProperty ResourceBindingKeyHelperProperty = DependencyProperty.RegisterAttached(
        "ResourceBindingKeyHelper", typeof(object), typeof(ResourceBindingExtension),
        new PropertyMetadata(null, HandleResourceBindingKeyHelperChanged));

    /// <summary>
    /// A null key clears the property again.
    /// </summary>
    private static void HandleResourceBindingKeyHelperChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not FrameworkElement element || e.NewValue is not Tuple<object, DependencyProperty> { Item2: { } property } pair)
            return;

        if (pair.Item1 is null)
            element.ClearValue(property);
        else
            element.SetResourceReference(property, pair.Item1);
    }
}
