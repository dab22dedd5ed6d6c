/*
 * Code-behind for a WPF resource dictionary that handles left mouse presses on a path element. A
 * Ctrl-press over an element bound to an IViewModel opens the case folder in the file system. Any
 * other press drags the enclosing window.
 */
using OblaRo.Extensions;
using OblaRo.ViewModels;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace OblaRo.Themes.Wpf.Onyx.Components;

/// <summary>
/// OblaRo.
/// </summary>
public partial class MainWindow : ResourceDictionary
{
    /// <summary>
    /// Constructor.
    /// </summary>
    public MainWindow() : base()
    {
        InitializeComponent();
    }

    private void PathTextBlock_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (sender is FrameworkElement el &&
            el.DataContext is IViewModel vm &&
            Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
        {
            // The using block disposes the held context on every exit. When Ctrl is down but the
            // context cannot be held or the folder is empty or absent, the press neither opens
            // anything nor drags the window.
            if (vm.ViewModelContext.Case.TryHold(out var caseContext))
            {
                using (caseContext)
                {
                    var folder = caseContext.CasePaths.CaseFolder;

                    if (string.IsNullOrEmpty(folder) || !System.IO.Directory.Exists(folder))
                    {
                        return;
                    }

                    vm.Commands.OpenInFilesystem.Execute(folder);
                    e.Handled = true;
                }
                return;
            }

            return;
        }

        TryDragMove(sender as FrameworkElement);
    }

    private static bool TryDragMove(FrameworkElement? el)
    {
        var window = el?.FindVisualAncestor<System.Windows.Window>();

        if (window is not null)
        {
            window.DragMove();
            return true;
        }

        return false;
    }
}
