namespace OblaRo.Threading;

/// <summary>
/// Dispatches invocations to the application's main (UI) thread.
/// </summary>
public interface IMainThreadDispatcher : IDispatcher
{
}
