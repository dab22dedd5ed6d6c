/*
 * Handles mouse input for the Windows window chrome. Ctrl+click on the path text opens the current
 * case's folder through the view model's command, and other left-button presses on the path or the
 * header drag the window. The caption buttons close, minimize, or switch the templated window
 * between maximized and normal.
 */
using System.IO;
using System.Windows;
using System.Windows.Input;
using OblaRo.Commands;
using OblaRo.Extensions;
using OblaRo.Services;
using OblaRo.ViewModels;

namespace OblaRo.Themes.Wpf.Onyx.Platforms;

public partial class Win : ResourceDictionary
{
    public Win()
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
                // An empty or missing folder leaves the event unhandled, so nothing opens.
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

    /// <summary>
    /// These caption handlers expect to sit inside the window's own template.
    /// </summary>
    private void OnCloseClick(object sender, RoutedEventArgs e)
    {
        // 'sender' is the X button, 'TemplatedParent' is the Window
        ((Window)((FrameworkElement)sender).TemplatedParent).Close();
    }

    private void OnMaximizeRestoreClick(object sender, RoutedEventArgs e)
    {
        var window = (Window)((FrameworkElement)sender).TemplatedParent;
        // Normal becomes Maximized. Maximized or Minimized becomes Normal.
        window.WindowState = window.WindowState == WindowState.Normal 
            ? WindowState.Maximized 
            : WindowState.Normal;
    }

    /// <summary>
    /// Minimizes the templated parent window.
    /// </summary>
    private void OnMinimizeClick(object sender, RoutedEventArgs e)
    {
        ((Window)((FrameworkElement)sender).TemplatedParent).WindowState = WindowState.Minimized;
    }
}
