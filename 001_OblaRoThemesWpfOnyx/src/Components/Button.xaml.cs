using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using OblaRo.ViewModels;

namespace OblaRo.Themes.Wpf.Onyx.Components;

public partial class Button : ResourceDictionary
{
    private void NoficationCenter_PreviewMouseDown(object sender, MouseButtonEventArgs e)
    {
        // This marks the event as handled, stopping the Popup's light
        // dismiss logic from triggering when clicking inside the panel.
        e.Handled = true;
    }

    /// <summary>
    /// Keeps the view model in step when the popup closes by itself, and counts everything shown as
    /// read.
    /// </summary>
    private void NotificationCenter_Closed(object sender, EventArgs e)
    {
        if (sender is FrameworkElement { DataContext: IStatusBarViewModel vm })
        {
            vm.IsNotificationPanelOpen = false;
            vm.MarkNotificationsRead();
        }
    }

}
