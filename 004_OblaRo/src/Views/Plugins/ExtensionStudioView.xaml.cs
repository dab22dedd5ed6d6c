/*
 * Code-behind for the extension studio window; its constructor only loads the XAML.
 */
using OblaRo.ViewModels.Plugins;

namespace OblaRo.Views.Plugins;

[ServiceRegistration]
public partial class ExtensionStudioView : ExtensionStudioViewBase
{
	public ExtensionStudioView()
	{
		InitializeComponent();
	}
}
