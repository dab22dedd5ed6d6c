namespace OblaRo.Transcripts.Gentle;

/// <summary>
/// One or more Kaldi chunks failed even after the configured number of
/// attempts. The message distinguishes a worker crash from resource
/// exhaustion so the user can react.
/// </summary>
public sealed class KaldiRetriesExhaustedException : KaldiException
{
  /// <summary>
  /// Creates the exhaustion exception.
  /// </summary>
  /// <param name="message">The user-facing message.</param>
  /// <param name="lastError">The error string of the last failure.</param>
  /// <param name="failures">The exceptions from the failed chunks.</param>
  /// <param name="failedChunkCount">How many chunks failed.</param>
  /// <param name="attempts">How many attempts were made.</param>
  /// <param name="finalCapacity">The worker pool's remaining capacity.</param>
  /// <param name="wasResourceExhaustion">True when resource exhaustion
  /// (out of memory) was seen.</param>
  public KaldiRetriesExhaustedException(
    string message,
    string lastError,
    IReadOnlyList<Exception> failures,
    int failedChunkCount,
    int attempts,
    int finalCapacity,
    bool wasResourceExhaustion)
    : base(message, lastError, failures.Count > 0 ? new AggregateException(failures) : null)
  {
    // The list is kept as passed in, and the same exceptions are also wrapped as the inner
    // AggregateException when any exist.
    Failures = failures;
    // Stored separately from Failures, so a caller may pass a count that differs from the list's
    // length.
    FailedChunkCount = failedChunkCount;
    Attempts = attempts;
    // The capacity read after the final round, which reflects every retirement before the stage
    // gave up.
    FinalCapacity = finalCapacity;
    // True if any round saw an out-of-memory fault, not only the final one.
    WasResourceExhaustion = wasResourceExhaustion;
  }

  /// <summary>Gets the exceptions from the chunks that failed in the
  /// last round, one per chunk. Empty when there were no failures.</summary>
  public IReadOnlyList<Exception> Failures { get; }

  /// <summary>Gets the number of chunks that could not be processed.</summary>
  public int FailedChunkCount { get; }

  /// <summary>Gets the number of attempts made.</summary>
  public int Attempts { get; }

  /// <summary>Gets the worker pool's capacity after backoff.</summary>
  public int FinalCapacity { get; }

  /// <summary>Gets a value indicating whether the failures were resource
  /// exhaustion rather than crashes.</summary>
  public bool WasResourceExhaustion { get; }
}
