/*
 * Handles a splash screen template. It minimizes the main window, plays a showcase tile or the
 * featured showcase from the clicked element's data context, and opens a recent case on Enter.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using OblaRo.Extensions;
using OblaRo.ViewModels;

namespace OblaRo.Themes.Wpf.Skyrocket.Components;

public partial class SplashScreen : ResourceDictionary
{
    private void HandleDrag(object sender, MouseButtonEventArgs e)
    {
    }

    private void HandleMinimizeClick(object sender, RoutedEventArgs e)
    {
        // If no main window is found, the click does nothing.
        var mainWindow = WindowHelper.FindMainWindow();

        if (mainWindow is not null)
        {
            mainWindow.WindowState = WindowState.Minimized;
        }
    }

    private void HandleShowcaseTileClick(object sender, MouseButtonEventArgs e)
    {
        // The null-conditional casts make clicks on elements without a ShowcaseTile data context
        // do nothing.
        var tile = (sender as FrameworkElement)?.DataContext as ShowcaseTile;
        tile?.Play();
    }

    private void HandleFeaturedShowcaseClick(object sender, MouseButtonEventArgs e)
    {
        var branding = (sender as FrameworkElement)?.DataContext as SplashScreenViewModelBase;
        branding?.PlayFeaturedShowcase();
    }

    private void HandleRecentCaseKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            var listBox = sender as ListBox;
            var selected = listBox?.SelectedValue as string;

            if (selected is null)
            { return; }

            var vm = (listBox as FrameworkElement)?.DataContext as ISplashScreenViewModelBase;

            if (vm is not null && selected is not null && vm is not null && listBox is not null)
            {
                // Clearing the selection after the open call means a repeated Enter finds no
                // selected value and returns early.
                vm.OpenCase(selected).HandleFaulted();
                listBox.SelectedItem = null;
            }
        }
    }
}
