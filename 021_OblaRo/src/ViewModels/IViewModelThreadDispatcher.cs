using OblaRo.Threading;

namespace OblaRo.ViewModels;

/// <summary>
/// The dispatcher of the thread that view models raise their notifications on.
/// </summary>
public interface IViewModelThreadDispatcher : IDispatcher
{
}
