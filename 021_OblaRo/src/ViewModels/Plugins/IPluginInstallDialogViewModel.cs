/*
 * Declares an install dialog that is configured with a package and an existing install, which may
 * be null.
 */
namespace OblaRo.ViewModels.Plugins
{
	public interface IPluginInstallDialogViewModel : IDialogViewModel
	{
		void Configure(
			PluginPackageInfo package,
			InstalledPlugin? existingInstall);
	}
}
