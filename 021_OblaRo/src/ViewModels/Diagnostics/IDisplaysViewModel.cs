/*
 * An empty extension of IDockableViewModel that serves as a separate type.
 */
namespace OblaRo.ViewModels.Diagnostics;

public interface IDisplaysViewModel : IDockableViewModel
{
}
