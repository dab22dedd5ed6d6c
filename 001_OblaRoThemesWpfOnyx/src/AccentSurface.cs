using System.Windows;

namespace OblaRo.Themes.Wpf.Onyx;

/// <summary>
/// Inherited flag that marks an element, and everything inside it, as "on".
/// </summary>
public static class AccentSurface
{
    /// <summary>
    /// Registered with Inherits, so setting it on a container makes every descendant read the same
    /// value unless one of them sets its own; the default is false.
    /// </summary>
    public static readonly DependencyProperty IsOnProperty =
        DependencyProperty.RegisterAttached(
            "IsOn", typeof(bool), typeof(AccentSurface),
            new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.Inherits));

    public static bool GetIsOn(DependencyObject element) => (bool)element.GetValue(IsOnProperty);

    public static void SetIsOn(DependencyObject element, bool value) => element.SetValue(IsOnProperty, value);
}
