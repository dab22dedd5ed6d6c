/*
 * Code-behind for the splash screen's minimize button, showcase tiles and recent-case list, with
 * each handler passing a user action to the element's DataContext. Minimizing targets the main
 * window found by WindowHelper. Opening a recent case passes the list box's selected value to
 * OpenCase.
 */
using OblaRo.Extensions;
using OblaRo.Logging;
using OblaRo.ViewModels;
using OblaRo.ViewModels.MediaTrees;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace OblaRo.Themes.Wpf.Onyx.Components;

/// <summary>
/// OblaRo.
/// </summary>
public partial class SplashScreen : ResourceDictionary {
    /// <summary>
    /// Constructor.
    /// </summary>
    public SplashScreen():base()
    {
        InitializeComponent();
    }

    private void HandleDrag(object sender, MouseButtonEventArgs e)
    {
    }

    private void HandleMinimizeClick(object sender, RoutedEventArgs e)
    {
        if (WindowHelper.FindMainWindow() is System.Windows.Window window)
        {
            window.WindowState = WindowState.Minimized;
        }
    }

    /// <summary>
    /// As&lt;IShowcaseTile&gt; lets a DataContext of another type fall through to a null check, so
    /// such clicks do nothing.
    /// </summary>
    private void HandleShowcaseTileClick(object sender, MouseButtonEventArgs e)
    {
        (sender as FrameworkElement)?.DataContext.As<IShowcaseTile>()?.Play();
    }

    private void HandleFeaturedShowcaseClick(object sender, MouseButtonEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is SplashScreenViewModelBase svm)
        {
            svm.PlayFeaturedShowcase();
        }
    }


    private void HandleRecentCaseKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Return || e.Key == Key.Enter)
        {
            if ((sender as ListBox) is ListBox lb &&
                (lb?.SelectedValue as string) is string value)
            {
                if ((sender as FrameworkElement)?.DataContext is ISplashScreenViewModelBase svm 
                    && value != null 
                    && svm != null 
                    && lb != null)
                {
                    svm.OpenCase(value).HandleFaulted(LogAspect.UI);
                    // OpenCase is not awaited. Clearing the selection right after starting it
                    // means another Enter does nothing until a new item is selected.
                    lb.SelectedItem = null;
                }
            }
        }
    }
}
