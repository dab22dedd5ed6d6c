/*
 * A member-free IDialogViewModel, distinct from the others only by its type.
 */
namespace OblaRo.ViewModels;

public interface IObsidianViewModel : IDialogViewModel
{
}
