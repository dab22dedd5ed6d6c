/*
 * Handles a window header showing the case path, plus close, maximize and minimize buttons.
 * Ctrl+left-click on the path opens the case folder through the view model's OpenInFilesystem
 * command. Any other left press on the path or header starts a window drag. The buttons act on the
 * window found as the sender's templated parent.
 */
using System.IO;
using System.Windows;
using System.Windows.Input;
using OblaRo.Extensions;

namespace OblaRo.Themes.Wpf.Skyrocket;

public partial class Win : ResourceDictionary
{
    public Win() => InitializeComponent();

    private void PathTextBlock_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (sender is FrameworkElement fe &&
            fe.DataContext is OblaRo.ViewModels.IViewModel vm &&
            Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
        {
            // The case hold lasts only for the using block. If TryHold fails, or the folder is
            // empty or missing, a Ctrl+click returns without dragging and leaves the event
            // unhandled.
            if (vm.ViewModelContext.Case.TryHold(out var hold))
            {
                using (hold)
                {
                    var path = hold.CasePaths.CaseFolder;

                    if (string.IsNullOrEmpty(path) || !Directory.Exists(path))
                    {
                        return;
                    }

                    vm.Commands.OpenInFilesystem.Execute(path);
                    e.Handled = true; // Prevents bubbling to me header
                }
            }
            return;
        }

        TryDragMove(sender as FrameworkElement);
    }

    private void WindowHeader_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Forwarded bubbled event (e.g., path not handled) → drag
        if (e.LeftButton == MouseButtonState.Pressed)
        {
            TryDragMove(sender  as FrameworkElement);
        }
    }

    /// <summary>
    /// Drags the nearest Window ancestor, returning false when the element is null or has no such
    /// ancestor.
    /// </summary>
    private static bool TryDragMove(FrameworkElement? el)
    {
        var window = el?.FindVisualAncestor<Window>();
        if (window is not null)
        {
            window.DragMove(); return true;
        }
        return false;
    }

    private void OnCloseClick(object sender, RoutedEventArgs e)
    {
        // The direct cast throws if the sender's templated parent is not a Window.
        var win = (Window)((FrameworkElement)sender).TemplatedParent;
        win.Close();
    }

    private void OnMaximizeRestoreClick(object sender, RoutedEventArgs e)
    {
        var win = (Window)((FrameworkElement)sender).TemplatedParent;
        // Only Normal becomes Maximized; Maximized or Minimized both return to Normal.
        win.WindowState = win.WindowState == WindowState.Normal
            ? WindowState.Maximized
            : WindowState.Normal;
    }

    private void OnMinimizeClick(object sender, RoutedEventArgs e)
    {
        // The window is minimized in place and not closed or hidden.
        var win = (Window)((FrameworkElement)sender).TemplatedParent;
        win.WindowState = WindowState.Minimized;
    }
}
