namespace OblaRo.Threading;

/// <summary>
/// Provides a dispatcher.
/// </summary>
public interface IDispatcherProvider
{
   /// <summary>
   /// Gets the provided or default dispatcher.
   /// </summary>
   IDispatcher Dispatcher { get; }
}
