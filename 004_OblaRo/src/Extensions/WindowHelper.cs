using System.Linq;
using System.Windows;
using OblaRo.ViewModels;
using OblaRo.Views;

namespace OblaRo.Extensions;

/// <summary>
/// Finds the program's windows.
/// </summary>
public static class WindowHelper
{
    /// <summary>
    /// The open main view, or null before it is shown.
    /// </summary>
    public static Window? FindMainWindow()
    {
        var application = System.Windows.Application.Current;

        if (application is null)
            return null;

        // The main view is the window view of the main view model.
        return application.Windows.OfType<WindowViewBase<IMainViewModel>>().FirstOrDefault();
    }

    /// <summary>
    /// The window that hosts <paramref name="element"/>, or null when it is not in one.
    /// </summary>
    public static Window? FindWindow(DependencyObject? element)
        => element is null ? null : Window.GetWindow(element);
}
