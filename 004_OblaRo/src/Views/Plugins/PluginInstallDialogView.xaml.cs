/*
 * Code-behind for the plugin install dialog; its constructor only loads the XAML-defined content.
 */
using OblaRo.ViewModels.Plugins;

namespace OblaRo.Views.Plugins;

[ServiceRegistration]
public partial class PluginInstallDialogView : PluginInstallDialogViewBase
{
	public PluginInstallDialogView()
	{
		InitializeComponent();
	}
}
