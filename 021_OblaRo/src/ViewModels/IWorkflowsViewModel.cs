/*
 * An empty extension of IViewModel that serves as a separate type.
 */
namespace OblaRo.ViewModels;

public interface IWorkflowsViewModel : IViewModel
{
}
