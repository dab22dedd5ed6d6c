/*
 * Adds no members to IPromptDialogViewModel; it only gives a distinct type.
 */
namespace OblaRo.ViewModels;

public interface ITextPromptDialogViewModel : IPromptDialogViewModel
{
}
