/*
 * Declares nothing beyond IDockableViewModel; it exists only as its own type.
 */
namespace OblaRo.ViewModels;

public interface IPropertiesViewModel : IDockableViewModel
{
}
