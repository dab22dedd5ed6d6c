namespace OblaRo.Transcripts.Gentle;

/// <summary>
/// The Kaldi worker process died or faulted while an alignment request
/// was in flight. Distinct from the base <see cref="KaldiException"/> so
/// the per-chunk retry logic can tell "the worker must be retired" apart
/// from an ordinary chunk failure where the worker itself has not
/// faulted.
/// </summary>
public sealed class KaldiWorkerFaultedException : KaldiException
{
  /// <summary>
  /// Matched as case-insensitive substrings, so "oom" anywhere in the error, even inside another
  /// word, counts as resource exhaustion.
  /// </summary>
  private static readonly string[] ResourceMarkers =
  {
    "OUT_OF_MEMORY",
    "OOM",
    "bad_alloc",
    "SYSTEM_ERROR",
    "STACK_OVERFLOW",
    "resource unavailable"
  };

  /// <summary>
  /// Creates a worker-faulted exception for a chunk being aligned when
  /// the worker died.
  /// </summary>
  /// <param name="kaldiError">The Kaldi error string.</param>
  /// <param name="processId">The process id of the worker that faulted.</param>
  /// <param name="exitCode">The worker's exit code, when known;
  /// otherwise <c>null</c>.</param>
  /// <param name="innerException">An optional underlying exception.</param>
  public KaldiWorkerFaultedException(
    string kaldiError,
    int processId,
    int? exitCode,
    Exception? innerException = null)
    : base(kaldiError, innerException)
  {
    ProcessId = processId;
    ExitCode = exitCode;
  }

  /// <summary>
  /// Gets the process id of the worker that faulted.
  /// </summary>
  public int ProcessId { get; }

  /// <summary>
  /// Gets the worker's exit code, or <c>null</c> when it is not known.
  /// </summary>
  public int? ExitCode { get; }

  /// <summary>
  /// True when the error indicates resource exhaustion (out of memory)
  /// rather than a generic worker crash.
  /// </summary>
  public bool IsResourceExhaustion => IsResourceExhaustionError(Error);

  /// <summary>
  /// Classifies a Kaldi error string as resource exhaustion.
  /// </summary>
  public static bool IsResourceExhaustionError(string? error)
  {
    // A missing or empty error is always classed as an ordinary crash.
    if (string.IsNullOrEmpty(error))
    {
      return false;
    }

    foreach (var marker in ResourceMarkers)
    {
      if (error.Contains(marker, StringComparison.OrdinalIgnoreCase))
      {
        return true;
      }
    }

    return false;
  }
}
