/*
 * Declares a dialog that takes a form definition and exposes the entered settings as JSON text.
 */
namespace OblaRo.ViewModels.Plugins
{
	public interface IPluginFormDialogViewModel : IDialogViewModel
	{
		PluginFormDefinition Definition { get; set; }
		string SettingsJson { get; }
	}
}
