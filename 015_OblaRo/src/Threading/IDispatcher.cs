namespace OblaRo.Threading;

/// <summary>
/// Provides services used to synchronize function invocations on their target threads.
/// </summary>
public interface IDispatcher
{
   /// <summary>
   /// Invoke an action within cancellation.
   /// </summary>
   /// <param name="action">Action to invoke.</param>
   /// <param name="token">Cancellation token.</param>
   void Invoke(Action action, CancellationToken token = default);

   /// <summary>
   /// Invoke a function within cancellation.
   /// </summary>
   /// <typeparam name="T">Return value type.</typeparam>
   /// <param name="func">Function to invoke.</param>
   /// <param name="token">Cancellation token.</param>
   /// <returns>The value returned by the specified function.</returns>
   T Invoke<T>(Func<T> func, CancellationToken token = default);

   /// <summary>
   /// Start an asynchronous action within cancallation.
   /// </summary>
   /// <param name="action">The action to invoke.</param>
   /// <param name="token">Cancellation token.</param>
   /// <returns>A task.</returns>
   Task InvokeAsync(Action action, CancellationToken token = default);

   /// <summary>
   /// Start an asynchronous task with the specified action and within cancellation.
   /// </summary>
   /// <param name="asyncAction">The asynchronous action to invoke.</param>
   /// <param name="token">Cancellation token.</param>
   /// <returns>A task.</returns>
   Task InvokeAsync(Func<Task> asyncAction, CancellationToken token = default);

   /// <summary>
   /// Start an asynchronous task with the specified function and within cancellation.
   /// </summary>
   /// <typeparam name="T">Return value type.</typeparam>
   /// <param name="func">Function to invoke .</param>
   /// <param name="token">Cancellation token.</param>
   /// <returns>A task.</returns>
   Task<T> InvokeAsync<T>(Func<T> func, CancellationToken token = default);

   /// <summary>
   /// Start an asynchronous task with the specified function and within cancellation.
   /// </summary>
   /// <typeparam name="T">Return value type.</typeparam>
   /// <param name="asyncFunc">Function to invoke dispatcher.</param>
   /// <param name="token">Cancellation token.</param>
   /// <returns>A task.</returns>
   Task<T> InvokeAsync<T>(Func<Task<T>> asyncFunc, CancellationToken token = default);

   /// <summary>
   /// Whether this instance is synchronized with a thread that must be called directly from.
   /// </summary>
   /// <returns>True if the dispatcher's services can be invoked; otherwise false.</returns>
   bool IsSynchronized { get; }
}
