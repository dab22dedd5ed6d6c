/*
 * Opens the case selected in a recent-case list when Enter is pressed, passing the selected string
 * to the splash-screen view model bound as the list's data context.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using OblaRo.Extensions;
using OblaRo.ViewModels;

namespace OblaRo.Themes.Wpf.Skyrocket.Components;

public partial class About : ResourceDictionary
{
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
                // The open task goes to HandleFaulted rather than being awaited. Clearing the
                // selection afterwards means another Enter finds no selected value and returns
                // early.
                vm.OpenCase(selected).HandleFaulted();
                listBox.SelectedItem = null;
            }
        }
    }
}
