using System;
using System.Windows;
using OblaRo.Views;

namespace OblaRo.Services;

/// <summary>
/// The application context of the WPF platform: the hooks its windows and presenter call.
/// </summary>
public interface IWpfOblaRoContext : IOblaRoContext
{
    private static IWpfOblaRoContext? _current;

    /// <summary>
    /// The context of the running program, once it is created.
    /// </summary>
    static IWpfOblaRoContext? Current
    {
        get => _current;
        set => _current = value;
    }

    /// <summary>Applies the current theme's style overrides to a window view.</summary>
    void SetViewStyles<TView>(TView view) where TView : Window, IWpfWindowView;

    /// <summary>Notifies that a window's <see cref="Window.SourceInitialized"/> has been raised.</summary>
    void OnWindowSourceInitialized(Window window);

    /// <summary>Whether the window is the active one.</summary>
    bool IsWindowActive(Window window);

    /// <summary>Disables <paramref name="window"/> while <paramref name="dialog"/> is open.</summary>
    IDisposable? BlockWindowInput(Window window, Window dialog);
}
