/*
 * An empty extension of IWindowViewModel that serves as a separate type.
 */
namespace OblaRo.ViewModels;

public interface IMainViewModel : IWindowViewModel
{
}
