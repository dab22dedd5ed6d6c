namespace OblaRo.Services;

/// <summary>
/// The application context of the Windows program: the WPF context with the Windows-specific behaviors
/// of <see cref="WindowsOblaRoContext"/>.
/// </summary>
public interface IWindowsOblaRoContext : IWpfOblaRoContext
{
}
