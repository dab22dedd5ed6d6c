/*
 * Fixes the dialog base's view model type to IAppUpdateConfirmViewModel and adds no members.
 */
using OblaRo.ViewModels;

namespace OblaRo.Views;

public abstract class AppUpdateConfirmViewBase
	: DialogViewBase<IAppUpdateConfirmViewModel>
{
}
