/*
 * An empty extension of IDatabaseToolViewModel that serves as a separate type.
 */
namespace OblaRo.ViewModels.Diagnostics;

public interface IDatabaseOptimizeViewModel : IDatabaseToolViewModel
{
}
