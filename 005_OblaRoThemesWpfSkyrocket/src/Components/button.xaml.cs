/*
 * Handles a notification panel: mouse presses inside it are swallowed, and on close the bound
 * status-bar view model is marked closed and its notifications read.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using OblaRo.ViewModels;

namespace OblaRo.Themes.Wpf.Skyrocket.Components;

public partial class Button : ResourceDictionary
{
    private void NoficationCenter_PreviewMouseDown(object sender, MouseButtonEventArgs e)
    {
        // Prevent click inside panel from closing it
        e.Handled = true;
    }

    private void NotificationCenter_Closed(object sender, EventArgs e)
    {
        // Nothing happens unless the closed element's data context implements IStatusBarViewModel.
        if (sender is FrameworkElement fe &&
            fe.DataContext is IStatusBarViewModel vm)
        {
            vm.IsNotificationPanelOpen = false;
            vm.MarkNotificationsRead();
        }
    }
}
