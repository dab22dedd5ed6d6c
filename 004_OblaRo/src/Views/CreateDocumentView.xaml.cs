/*
 * Builds the create-document dialog from its markup and adds no behaviour of its own.
 */
using OblaRo.ViewModels;

namespace OblaRo.Views;

[ServiceRegistration(CreationPolicy.NonShared)]
public partial class CreateDocumentView
{
	public CreateDocumentView()
	{
		InitializeComponent();
	}
}
