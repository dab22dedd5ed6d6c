/*
 * Declares nothing beyond IWindowViewModel; it exists only as its own type.
 */
namespace OblaRo.ViewModels.Diagnostics;

public interface IMonkeyViewModel : IWindowViewModel
{
}
