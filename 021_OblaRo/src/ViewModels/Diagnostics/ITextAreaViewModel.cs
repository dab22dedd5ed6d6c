/*
 * An empty extension of IDialogViewModel that serves as a separate type.
 */
namespace OblaRo.ViewModels.Diagnostics;

public interface ITextAreaViewModel : IDialogViewModel
{
}
