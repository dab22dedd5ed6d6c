/*
 * Pressing Enter in a recent-case list box opens the selected path through the splash view model
 * and then clears the list's selection.
 */
using System.Windows;
using System.Windows.Input;
using Microsoft.Win32;
using OblaRo.Commands;
using OblaRo.Extensions;
using OblaRo.Logging;
using OblaRo.Services;
using OblaRo.ViewModels;

namespace OblaRo.Themes.Wpf.Onyx.Components;

public partial class About : ResourceDictionary
{
    private void HandleRecentCaseKeyDown(object sender, KeyEventArgs e)
    {
        // Other keys, other data contexts and non-string selections fall through without setting
        // e.Handled.
        if (e.Key == Key.Enter
            && sender is System.Windows.Controls.ListBox { DataContext: ISplashScreenViewModelBase vm } list
            && list.SelectedValue is string path)
        {
            vm.OpenCase(path).HandleFaulted(LogAspect.ThemeVisualStudio);
            list.SelectedItem = null;
        }
    }
}
