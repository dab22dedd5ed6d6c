namespace OblaRo.Services;

/// <summary>
/// The navigation service of the macOS program: the WPF one, whose displays are read from AppKit.
/// </summary>
public interface IMacNavigationService : IWpfNavigationService
{
}
