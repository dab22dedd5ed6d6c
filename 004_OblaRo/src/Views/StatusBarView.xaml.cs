/*
 * A status-bar view that runs the notification popup toggle and passes Escape and Enter from a
 * key-capture text box to the view model's key hook service. It also exposes an IsBlinking flag
 * that a text change pulses true then false, unless the previous change came less than half a
 * second earlier.
 */
using OblaRo.Extensions;
using OblaRo.Graphics;
using OblaRo.Logging;
using OblaRo.ViewModels;
using System.ComponentModel;
using System.Windows.Automation.Peers;
using System.Windows.Input;
using System.Windows.Controls;

namespace OblaRo.Views;

[ServiceRegistration]
public partial class StatusBarView : ViewBase<IStatusBarViewModel>, INotifyPropertyChanged
{
    private bool _isBlinking;
    /// <summary>
    /// Holds the time of the last text change, whether or not it blinked. The next change is
    /// compared against it.
    /// </summary>
    private DateTime _lastBlinkTime;

    public event PropertyChangedEventHandler? PropertyChanged;

    public StatusBarView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Reports the view to UI Automation as a status bar.
    /// </summary>
    protected override AutomationPeer OnCreateAutomationPeer()
    {
        return new ViewAutomationPeer(this, AutomationControlType.StatusBar);
    }

    private void NotificationsToggle_PreviewMouseDown(
        object sender,
        MouseButtonEventArgs e
    )
    {
        // A press on a toggle that is already checked unchecks it and is marked handled, so the
        // toggle does not process the same press again.
        if (NotificationsToggle.IsChecked is true)
        {
            NotificationsToggle.IsChecked = false;
            e.Handled = true;
        }
    }

    private void NoficationCenter_PreviewMouseDown(
        object sender,
        MouseButtonEventArgs e
    )
    {
        e.Handled = true;
    }

    private void NotificationCenter_Closed(
        object? sender,
        EventArgs e
    )
    {
        // Closing the popup in any way resets the toggle and marks the notifications read.
        NotificationsToggle.IsChecked = false;
        ViewModel?.MarkNotificationsRead();
    }

    private void HandleClearNotificationsClick(object sender, System.Windows.RoutedEventArgs e) => ViewModel?.ClearNotifications();

    private void HandleCaseUnavailableClick(object sender, System.Windows.RoutedEventArgs e)
        => (ViewModel as StatusBarViewModel)?.ShowCaseUnavailable().HandleFaulted(LogAspect.View);

    private void TextBox_KeyDown(
        object sender,
        KeyEventArgs e
    )
    {
        if (ViewModel is not null)
        {
            // Escape cancels the capture and Enter ends it. Other keys are left to the text box.
            if (e.Key == Key.Escape)
            {
                ViewModel.KeyHookService.CancelCapture();
            }
            else if (e.Key == Key.Enter)
            {
                ViewModel.KeyHookService.EndCapture();
            }
        }
    }

    /// <summary>
    /// PropertyChanged is raised only when the value differs, so setting true then false sends two
    /// notifications.
    /// </summary>
    public bool IsBlinking
    {
        get => _isBlinking;
        set
        {
            if (_isBlinking == value)
            {
                return;
            }

            _isBlinking = value;
            PropertyChanged?.Invoke(
                this,
                new PropertyChangedEventArgs(nameof(IsBlinking))
            );
        }
    }

    private void TextBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        DateTime now = DateTime.Now;

        // Worked example: changes at 0.0 s and 0.3 s blink only at 0.0 s, while a change at 0.9 s
        // blinks because 0.6 s has passed. The time is stored even when the blink is skipped, so
        // steady typing faster than every half second keeps suppressing it.
        if (now - _lastBlinkTime < TimeSpan.FromSeconds(0.5))
        {
            _lastBlinkTime = now;
            return;
        }
        else
        {
            _lastBlinkTime = now;
        }

        // Setting true and then false at once leaves the flag false. Bound listeners still receive
        // both notifications as a pulse.
        IsBlinking = true;
        IsBlinking = false;
    }
}
