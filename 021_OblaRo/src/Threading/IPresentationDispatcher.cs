namespace OblaRo.Threading;

/// <summary>
/// Dispatches invocations to the presentation's thread.
/// </summary>
public interface IPresentationDispatcher : IDispatcher
{
}
