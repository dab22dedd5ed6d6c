/*
 * Scrolling keyboard preferences view that forwards wheel input to its viewer, opens the hotkey
 * editor for a double-clicked row, and resets a command category named by a button Tag.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace OblaRo.Views.Preferences;

[ServiceRegistration(CreationPolicy.Instance)]
[SuppressMessage("ReSharper", "RedundantExtendsListEntry")]
public partial class KeyboardPreferencesView : ScrollingViewBase<ViewModels.Preferences.IKeyboardPreferencesViewModel>
{
    public KeyboardPreferencesView()
    {
        InitializeComponent();
    }
    

    /// <summary>
    /// Same forwarding as the general preferences view: a fresh MouseWheel event is raised on the
    /// sender ScrollViewer.
    /// </summary>
    private void ScrollingViewBase_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
        MouseWheelEventArgs e2 = new MouseWheelEventArgs(e.MouseDevice, e.Timestamp, e.Delta);
        e2.RoutedEvent = UIElement.MouseWheelEvent;
        e2.Source = e.Source;
        ScrollViewer sv = (ScrollViewer)sender;
        sv.RaiseEvent(e2);
        e.Handled = true;
    }

    /// <summary>
    /// A double-clicked hotkey row opens the hotkey editor for it.
    /// </summary>
    private void HandleHotkeyDoubleClick(object sender, MouseButtonEventArgs e)
    {
        // Unless the selected item is a CommandHotkeyViewModel and a view model exists, the event
        // keeps routing untouched.
        if (sender is DataGrid { SelectedItem: ViewModels.Preferences.CommandHotkeyViewModel hotkey } && ViewModel is { } viewModel)
        {
            e.Handled = true;
            _ = viewModel.EditHotkey(hotkey);
        }
    }

    /// <summary>
    /// Tag must name a CommandCategory member; only the concrete keyboard view model is called.
    /// </summary>
    private void HandleResetCategoryClick(object sender, RoutedEventArgs e)
        => (ViewModel as ViewModels.Preferences.KeyboardPreferencesViewModel)?.ResetCategory(Enum.Parse<OblaRo.Commands.CommandCategory>((string)((FrameworkElement)sender).Tag));
}
