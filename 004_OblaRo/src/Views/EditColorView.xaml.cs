using OblaRo.ViewModels;

namespace OblaRo.Views;

[ServiceRegistration(CreationPolicy.NonShared)]
public partial class EditColorView
{
	public EditColorView()
	{
		// InitializeComponent wires the Cancel and Yes buttons to the handlers inherited from
		// DialogViewBase.
		InitializeComponent();
	}
}
