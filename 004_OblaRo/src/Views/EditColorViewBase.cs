/*
 * Fixes the dialog base's view model type to IEditColorViewModel and adds no members.
 */
using OblaRo.ViewModels;

namespace OblaRo.Views;

public abstract class EditColorViewBase
	: DialogViewBase<IEditColorViewModel>
{
}
