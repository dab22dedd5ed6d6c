using System.Windows.Media;

namespace OblaRo.Services;

/// <summary>
/// The navigation service of the WPF programs: it also tells which display a visual is shown on.
/// </summary>
public interface IWpfNavigationService : INavigationService
{
    /// <summary>Gets the display the window of <paramref name="visual"/> lies on; null when there is none.</summary>
    IWpfDisplay? GetDisplay(Visual visual);
}
