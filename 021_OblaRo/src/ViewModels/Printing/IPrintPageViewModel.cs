/*
 * An empty extension of IPrintPageViewModelBase that serves as a separate type.
 */
namespace OblaRo.ViewModels.Printing;

public interface IPrintPageViewModel : IPrintPageViewModelBase
{
}
