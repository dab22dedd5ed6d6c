/*
 * Fixes the dialog base's view model type to ICreateDocumentViewModel and adds no members.
 */
using OblaRo.ViewModels;

namespace OblaRo.Views;

public abstract class CreateDocumentViewBase
	: DialogViewBase<ICreateDocumentViewModel>
{
}
