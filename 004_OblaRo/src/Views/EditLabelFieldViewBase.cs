/*
 * Fixes the dialog base's view model type to IEditLabelFieldViewModel and adds no members.
 */
using OblaRo.ViewModels;

namespace OblaRo.Views;

public abstract class EditLabelFieldViewBase
	: DialogViewBase<IEditLabelFieldViewModel>
{
}
