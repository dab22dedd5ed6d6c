/*
 * Fixes the dialog base's view model type to IAppUpdateViewModel and adds no members.
 */
using OblaRo.ViewModels;

namespace OblaRo.Views;

public abstract class AppUpdateViewBase
	: DialogViewBase<IAppUpdateViewModel>
{
}
