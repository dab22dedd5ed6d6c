/*
 * Builds the update confirmation dialog from its markup and adds no behaviour of its own.
 */
using OblaRo.ViewModels;

namespace OblaRo.Views;

[ServiceRegistration(CreationPolicy.NonShared)]
public partial class AppUpdateConfirmView
{
	public AppUpdateConfirmView()
	{
		InitializeComponent();
	}
}
