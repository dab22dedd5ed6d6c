/*
 * Code-behind for a custom window template: header drag and the close, maximize-restore and
 * minimize buttons. Each handler casts the sender's TemplatedParent straight to a Window, so it
 * throws if the sender is not part of a window's template.
 */
using System.Windows;
using System.Windows.Input;

namespace OblaRo.Themes.Wpf.Onyx.Components;

/// <summary>
/// OblaRo.
/// </summary>
public partial class Window : ResourceDictionary
{

    /// <summary>
    /// Constructor.
    /// </summary>
    public Window() : base()
    {
        InitializeComponent();
    }

    private void WindowHeader_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        var window = (System.Windows.Window)((FrameworkElement)sender).TemplatedParent;

        // DragMove needs the left button still pressed, and this check ensures it.
        if (e.LeftButton == MouseButtonState.Pressed)
        {
            window.DragMove();
        }
    }

    private void OnCloseClick(object sender, RoutedEventArgs e)
    {
        ((System.Windows.Window)((FrameworkElement)sender).TemplatedParent).Close();
    }

    private void OnMaximizeRestoreClick(object sender, RoutedEventArgs e)
    {
        var window = (System.Windows.Window)((FrameworkElement)sender).TemplatedParent;

        // A minimized window is restored to Normal rather than maximized.
        window.WindowState = window.WindowState == WindowState.Normal 
            ? WindowState.Maximized 
            : WindowState.Normal;
    }

    private void OnMinimizeClick(object sender, RoutedEventArgs e)
    {
        ((System.Windows.Window)((FrameworkElement)sender).TemplatedParent).WindowState = WindowState.Minimized;
    }
}
