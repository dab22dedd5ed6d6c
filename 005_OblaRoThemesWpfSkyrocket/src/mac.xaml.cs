/*
 * Handles a window header showing the case path. Ctrl+left-click on the path opens the case folder
 * through the view model's OpenInFilesystem command. Any other left press on the path or header
 * starts a window drag.
 */
using System.IO;
using System.Windows;
using System.Windows.Input;
using OblaRo.Extensions;

namespace OblaRo.Themes.Wpf.Skyrocket;

public partial class Mac : ResourceDictionary
{
    public Mac() => InitializeComponent();

    private void PathTextBlock_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (sender is FrameworkElement fe &&
            fe.DataContext is OblaRo.ViewModels.IViewModel vm &&
            Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
        {
            // The case hold lasts only for the using block. If TryHold fails or the folder is
            // empty or missing, the method returns without dragging or handling the event.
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
}
