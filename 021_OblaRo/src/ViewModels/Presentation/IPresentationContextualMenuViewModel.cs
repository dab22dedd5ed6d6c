/*
 * Declares a presentation context menu with a nullable canvas target and a call made when the menu
 * closes.
 */
namespace OblaRo.ViewModels.Presentation
{
	public interface IPresentationContextualMenuViewModel : IContextualMenuViewModel
	{
		ICanvasViewModel? Target { get; }

		void MenuClosed();
	}
}
