using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Interop;
using OblaRo.Services;
using OblaRo.Windows.Controls;

namespace OblaRo.Controls;

/// <summary>
/// The program's window: it carries the identifier the presenter finds it by, the caption buttons
/// the theme shows, and reports its native handle.
/// </summary>
public class Window : System.Windows.Window, IWpfWindow
{
    public static readonly DependencyProperty ShowCloseButtonProperty =
        DependencyProperty.Register(nameof(ShowCloseButton), typeof(bool), typeof(Window), new PropertyMetadata(true));

    public static readonly DependencyProperty ShowMinButtonProperty =
        DependencyProperty.Register(nameof(ShowMinButton), typeof(bool), typeof(Window), new PropertyMetadata(true));

    public static readonly DependencyProperty IsAutoScaleEnabledProperty =
        DependencyProperty.Register(nameof(IsAutoScaleEnabled), typeof(bool), typeof(Window), new PropertyMetadata(true));

    public static readonly DependencyProperty ShowMaxRestoreButtonProperty =
        DependencyProperty.Register(nameof(ShowMaxRestoreButton), typeof(bool), typeof(Window), new PropertyMetadata(true));

    /// <summary>
    /// Raised once a close is no longer cancelled, before the window is gone.
    /// </summary>
    public event EventHandler? CloseConfirmed;

    public string? Identifier { get; set; }

    public bool ShowCloseButton
    {
        get => (bool)GetValue(ShowCloseButtonProperty);
        set => SetValue(ShowCloseButtonProperty, value);
    }

    public bool ShowMinButton
    {
        get => (bool)GetValue(ShowMinButtonProperty);
        set => SetValue(ShowMinButtonProperty, value);
    }

    public bool ShowMaxRestoreButton
    {
        get => (bool)GetValue(ShowMaxRestoreButtonProperty);
        set => SetValue(ShowMaxRestoreButtonProperty, value);
    }

    /// <summary>
    /// Whether the window's content follows the user interface scale; fixed-size windows turn it off.
    /// </summary>
    public bool IsAutoScaleEnabled
    {
        get => (bool)GetValue(IsAutoScaleEnabledProperty);
        set => SetValue(IsAutoScaleEnabledProperty, value);
    }

    public IntPtr Hwnd => new WindowInteropHelper(this).Handle;

    protected override void OnSourceInitialized(EventArgs e)
    {
        base.OnSourceInitialized(e);
        IWpfOblaRoContext.Current?.OnWindowSourceInitialized(this);
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        base.OnClosing(e);

        if (!e.Cancel)
            CloseConfirmed?.Invoke(this, EventArgs.Empty);
    }
}
