using OblaRo.Threading;

namespace OblaRo;

/// <summary>
/// Counts references held on an object.
/// </summary>
public interface IReferenceCounter
{
   /// <summary>
   /// Adds a reference.
   /// </summary>
   /// <param name="token">Cancellation token.</param>
   void AddReference(CancellationToken token = default);

   /// <summary>
   /// Removes a reference.
   /// </summary>
   void RemoveReference();

   /// <summary>
   /// Adds a reference that is removed when the returned object is disposed.
   /// </summary>
   /// <param name="token">Cancellation token.</param>
   /// <returns>An object that removes the reference when disposed.</returns>
   IDisposable HoldReference(CancellationToken token = default);

   /// <summary>
   /// Adds a reference only if there already is one.
   /// </summary>
   /// <param name="held">An object that removes the reference when disposed.</param>
   /// <returns>True if a reference is held; otherwise false.</returns>
   bool TryHoldReferenceIfAny(out IDisposable held);
}

/// <summary>
/// Counts references held on an object asynchronously.
/// </summary>
public interface IReferenceCounterAsync
{
   /// <summary>
   /// Adds a reference.
   /// </summary>
   /// <param name="token">Cancellation token.</param>
   /// <returns>A task.</returns>
   Task AddReference(CancellationToken token = default);

   /// <summary>
   /// Adds a reference.
   /// </summary>
   /// <param name="status">Status of the execution adding the reference.</param>
   /// <returns>A task.</returns>
   Task AddReference(IExecutionStatus status);

   /// <summary>
   /// Removes a reference.
   /// </summary>
   /// <returns>A task.</returns>
   Task RemoveReference();

   /// <summary>
   /// Adds a reference only if there already is one.
   /// </summary>
   /// <param name="held">An object that removes the reference when disposed.</param>
   /// <returns>True if a reference is held; otherwise false.</returns>
   bool TryHoldReferenceIfAny(out IAsyncDisposable held);
}
