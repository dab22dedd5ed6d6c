/*
 * A member-free interface that joins ICaseScopedViewModel and IDialogViewModel into one type.
 */
namespace OblaRo.ViewModels.Designations;

public interface IEditHighlightersViewModel : ICaseScopedViewModel, IDialogViewModel
{
}
