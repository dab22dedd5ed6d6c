using OblaRo.ViewModels;

namespace OblaRo.Views;

[ServiceRegistration(CreationPolicy.NonShared)]
public partial class AppUpdateView
{
	public AppUpdateView()
	{
		// Both right-hand buttons route to HandleYesClick, so either one closes the dialog with
		// Ok.
		InitializeComponent();
	}
}
