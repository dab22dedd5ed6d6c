using OblaRo.ViewModels;

namespace OblaRo.Views;

[ServiceRegistration(CreationPolicy.NonShared)]
public partial class EditLabelFieldView
{
	public EditLabelFieldView()
	{
		// InitializeComponent wires the Cancel and Yes buttons to the handlers inherited from
		// DialogViewBase.
		InitializeComponent();
	}
}
