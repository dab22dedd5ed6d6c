namespace OblaRo.Threading;

/// <summary>
/// An object that has a dispatcher.
/// </summary>
public interface IHasDispatcher
{
   /// <summary>
   /// Gets the dispatcher of this object.
   /// </summary>
   IDispatcher Dispatcher { get; }
}
