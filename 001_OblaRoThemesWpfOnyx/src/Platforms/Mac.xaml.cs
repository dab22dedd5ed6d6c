/*
 * Handles mouse input for the Mac window chrome. Ctrl+click on the path text opens the current
 * case's folder through the view model's command. Other left-button presses on the path or the
 * header drag the window.
 */
using System.IO;
using System.Windows;
using System.Windows.Input;
using OblaRo.Commands;
using OblaRo.Extensions;
using OblaRo.Services;
using OblaRo.ViewModels;

namespace OblaRo.Themes.Wpf.Onyx.Platforms;

public partial class Mac : ResourceDictionary
{
    public Mac()
    {
        InitializeComponent();
    }

    private void PathTextBlock_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (sender is FrameworkElement { DataContext: IViewModel viewModel }
            && Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
        {
            // If the case cannot be held, the Ctrl+click ends without opening a folder or starting
            // a drag.
            if (!((ICaseContextSource)viewModel.ViewModelContext.Case).TryHold(out var holder))
                return;

            // The holder is disposed once the folder has been read and the command run.
            using (holder)
            {
                var folder = holder.CasePaths.CaseFolder;
                // An empty or missing folder leaves the event unhandled.
                if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder))
                    return;

                viewModel.Commands.OpenInFilesystem.Execute(folder);
                e.Handled = true;
            }

            return;
        }

        TryDragMove(sender as FrameworkElement);
    }

    private void WindowHeader_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (e.LeftButton != MouseButtonState.Pressed)
            return;

        TryDragMove(sender as FrameworkElement);
    }

    /// <summary>
    /// Drags the nearest visual ancestor Window and returns false when there is none.
    /// </summary>
    private static bool TryDragMove(FrameworkElement? el)
    {
        if (el?.FindVisualAncestor<Window>() is { } window)
        {
            window.DragMove();
            return true;
        }

        return false;
    }
}
