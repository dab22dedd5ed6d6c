using OblaRo.Services;

namespace OblaRo.Desktop.Windows;

/// <summary>
/// Binds the Windows app host to Setup and the context interface.
/// </summary>
public abstract class WindowsOblaRoApp : WindowsApp<Setup, IWindowsOblaRoContext>
{
    /// <summary>
    /// Defines types in terms of context and shell class.
    /// </summary>
    protected WindowsOblaRoApp()
    {
    }
}
