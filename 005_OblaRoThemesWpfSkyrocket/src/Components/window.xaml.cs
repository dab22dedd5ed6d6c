/*
 * Handles window chrome: each handler casts the sender's templated parent to a WPF Window, then
 * drags, closes, toggles maximize or minimizes it.
 */
using System.Windows;
using System.Windows.Input;

namespace OblaRo.Themes.Wpf.Skyrocket.Components;

public partial class Window : ResourceDictionary
{
    public Window() => InitializeComponent();

    private void WindowHeader_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // The direct cast throws unless the sender sits in a Window's control template.
        var win = (System.Windows.Window)((FrameworkElement)sender).TemplatedParent;

        if (e.LeftButton == MouseButtonState.Pressed)
        {
            win.DragMove();
        }
    }

    private void OnCloseClick(object sender, RoutedEventArgs e)
    {
        var win = (System.Windows.Window)((FrameworkElement)sender).TemplatedParent;
        win.Close();
    }

    private void OnMaximizeRestoreClick(object sender, RoutedEventArgs e)
    {
        var win = (System.Windows.Window)((FrameworkElement)sender).TemplatedParent;
        // Only Normal becomes Maximized; Maximized and Minimized both return to Normal.
        win.WindowState = win.WindowState == WindowState.Normal
            ? WindowState.Maximized
            : WindowState.Normal;
    }

    private void OnMinimizeClick(object sender, RoutedEventArgs e)
    {
        var win = (System.Windows.Window)((FrameworkElement)sender).TemplatedParent;
        win.WindowState = WindowState.Minimized;
    }
}
