/*
 * Declares nothing beyond IDatabaseToolViewModel; it exists only as its own type.
 */
namespace OblaRo.ViewModels.Diagnostics;

public interface IDatabaseFirstAidViewModel : IDatabaseToolViewModel
{
}
