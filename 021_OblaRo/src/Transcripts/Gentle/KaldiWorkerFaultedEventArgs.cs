namespace OblaRo.Transcripts.Gentle;

/// <summary>
/// Carries details about a Kaldi worker that faulted and how the pool
/// responded.
/// </summary>
public sealed class KaldiWorkerFaultedEventArgs : System.EventArgs
{
  /// <summary>
  /// Creates the event args.
  /// </summary>
  /// <param name="processId">The process id of the faulted worker.</param>
  /// <param name="error">The underlying error.</param>
  /// <param name="poolShrank">True when the pool's capacity was
  /// reduced.</param>
  /// <param name="capacity">The pool's capacity after the fault was
  /// handled.</param>
  public KaldiWorkerFaultedEventArgs(int processId, Exception error, bool poolShrank, int capacity)
  {
    // Values are stored exactly as given; nothing here checks that Capacity agrees with
    // PoolShrank.
    ProcessId = processId;
    Error = error;
    PoolShrank = poolShrank;
    Capacity = capacity;
  }

  /// <summary>
  /// Gets the process id of the faulted worker.
  /// </summary>
  public int ProcessId { get; }

  /// <summary>
  /// Gets the underlying error.
  /// </summary>
  public Exception Error { get; }

  /// <summary>
  /// Gets a value indicating whether the pool's capacity was reduced.
  /// </summary>
  public bool PoolShrank { get; }

  /// <summary>
  /// Gets the pool's remaining capacity after the fault.
  /// </summary>
  public int Capacity { get; }

  /// <summary>
  /// True when the fault represents resource exhaustion (out of memory)
  /// rather than a generic worker death.
  /// </summary>
  public bool IsResourceExhaustion => Error is KaldiWorkerFaultedException faulted && faulted.IsResourceExhaustion;
}
