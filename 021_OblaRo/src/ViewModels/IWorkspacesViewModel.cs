/*
 * Declares nothing beyond IViewModel; it exists only as its own type.
 */
namespace OblaRo.ViewModels;

public interface IWorkspacesViewModel : IViewModel
{
}
