/*
 * Fixes the dialog base's view model type to IBatchEditViewModel and adds no members.
 */
using OblaRo.ViewModels;

namespace OblaRo.Views;

public class BatchEditViewBase
	: DialogViewBase<IBatchEditViewModel>
{
}
