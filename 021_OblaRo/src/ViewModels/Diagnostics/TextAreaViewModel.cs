/*
 * Provides a dialog view model, registered as ITextAreaViewModel, whose only added behavior is
 * setting its title to "Error Report".
 */
using System.ComponentModel;

namespace OblaRo.ViewModels.Diagnostics;

[ServiceRegistration(CreationPolicy.PerDependency, typeof (ITextAreaViewModel))]
public class TextAreaViewModel : DialogViewModelBase, ITextAreaViewModel
{
	public TextAreaViewModel(IViewModelContext viewModelContext)
		: base(viewModelContext)
	{
		DisplayName = "Error Report";
	}
}
