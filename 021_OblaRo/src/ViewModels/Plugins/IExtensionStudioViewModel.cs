/*
 * Declares the studio window, which holds a composer and a console and tracks the selected tab.
 */
namespace OblaRo.ViewModels.Plugins
{
	public interface IExtensionStudioViewModel : IWindowViewModel, IHasDisplay
	{
		IExtensionComposerViewModel Composer { get; }
		IExtensionConsoleViewModel Console { get; }
		ExtensionStudioTab SelectedTab { get; set; }
	}
}
