using OblaRo.ViewModels;

namespace OblaRo.Printing;

/// <summary>
/// The dispatcher of the thread that lays out and renders print pages, kept apart from the user
/// interface thread.
/// </summary>
public interface IPrintDispatcher : IViewModelThreadDispatcher
{
}
