/*
 * Fixes the dialog base's view model type to IDateTimePromptDialogViewModel and adds no members.
 */
using OblaRo.ViewModels;

namespace OblaRo.Views;

public abstract class DateTimePromptDialogViewBase
	: DialogViewBase<IDateTimePromptDialogViewModel>
{
}
