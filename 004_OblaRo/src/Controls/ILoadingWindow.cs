using OblaRo.Windows.Controls;

namespace OblaRo.Controls;

/// <summary>
/// The window shown while the program loads.
/// </summary>
public interface ILoadingWindow : IWpfWindow
{
}
