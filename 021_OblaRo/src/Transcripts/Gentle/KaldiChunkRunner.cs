using System.Collections.Concurrent;
using System.Threading;
using OblaRo.Logging;
using OblaRo.Threading;

namespace OblaRo.Transcripts.Gentle;

using System.Runtime.ExceptionServices;

/// <summary>
/// <para>
/// Runs one stage of Gentle's Kaldi alignment over a set of chunks
/// (or anchored subranges), with built-in fault tolerance: a Kaldi
/// worker process that crashes or fails on a chunk does not abort the
/// run at once. The failed chunk goes back on the queue for another
/// worker, and after <see cref="MaxAttempts"/> rounds the stage fails
/// with a diagnostic that distinguishes a worker crash from resource
/// exhaustion (out of memory).
/// </para>
/// <para>
/// Work items are processed in parallel up to the queue's current
/// capacity; items that fail are retried in later rounds using
/// whatever workers remain. Items must be independent (no shared
/// mutable state).
/// </para>
/// </summary>
public static class KaldiChunkRunner
{
  /// <summary>
  /// Maximum rounds for a stage. Each round runs with the queue's
  /// current capacity, so work is retried with however many workers
  /// survived the previous round, until round <see cref="MaxAttempts"/>.
  /// </summary>
  public const int MaxAttempts = 4;

  /// <summary>
  /// Processes <paramref name="items"/> with Kaldi workers leased from
  /// <paramref name="queue"/>, retrying failed items in successive
  /// rounds.
  /// </summary>
  /// <typeparam name="T">The work-item type (a decode chunk or an
  /// anchored subrange).</typeparam>
  /// <param name="items">The work items. Must be independent of one
  /// another — each item's <paramref name="body"/> must write its own
  /// output and share nothing mutable with the others.</param>
  /// <param name="queue">The worker queue. Round sizing comes from
  /// <see cref="IKaldiWorkerQueue.Capacity"/>.</param>
  /// <param name="body">Aligns one item using the leased worker. A
  /// <see cref="KaldiWorkerFaultedException"/> from it identifies a dead
  /// worker process; any other exception identifies a chunk-level
  /// problem where the worker itself has not faulted.</param>
  /// <param name="stage">Human-readable stage name for progress and
  /// error messages, e.g. "Analyzing audio" or "Aligning anchored
  /// chunks".</param>
  /// <param name="gentleLogger">Optional sink for user-visible status
  /// lines (retries, worker crashes and pool shrinkage). Worker faults
  /// are also written to <see cref="Log"/>.</param>
  /// <param name="status">Long-running execution status. Reports 0–1
  /// progress (items processed ÷ items total) and honours
  /// <see cref="IExecutionStatus.CancellationToken"/>: cancellation
  /// propagates as <see cref="OperationCanceledException"/> with no
  /// retry.</param>
  /// <exception cref="KaldiRetriesExhaustedException">Some items failed
  /// on every round; the message distinguishes worker crashes from
  /// out-of-memory and names the chunk count.</exception>
  /// <exception cref="OperationCanceledException">The token passed via
  /// <paramref name="status"/> fired.</exception>
  public static void Run<T>(
    IReadOnlyList<T> items,
    IKaldiWorkerQueue queue,
    Action<T, IKaldiWorker> body,
    string stage,
    ILineSink? gentleLogger,
    IExecutionStatus status)
  {
    ArgumentNullException.ThrowIfNull(items);
    ArgumentNullException.ThrowIfNull(queue);
    ArgumentNullException.ThrowIfNull(body);
    ArgumentNullException.ThrowIfNull(status);

    var ct = status.CancellationToken;
    // Clamped to at least 1 so an empty item list never divides by zero when progress is computed.
    var total = Math.Max(1, items.Count);
    var completed = 0;
    var sawResourceExhaustion = false;

    // A copy, so the caller's list is never touched when later rounds replace it with only the
    // failed items.
    var pending = items.ToList();
    var attempt = 1;
    while (true)
    {
      var failed = new ConcurrentBag<(T Item, Exception Error)>();
      // Capacity is read fresh every round, so a pool shrunk by retirements in one round sizes the
      // next; clamped to 1 so a round never asks for zero parallelism.
      var parallelism = Math.Max(1, queue.Capacity);
      if (attempt > 1)
      {
        gentleLogger?.AppendLine(
          $"[decoder/aligner] {stage} - retry {pending.Count} chunks with {parallelism} workers (attempt {attempt} of {MaxAttempts}).");
      }

      RunRound(pending, parallelism, ct, item =>
      {
        var worker = queue.Get(ct);
        try
        {
          body(item, worker);

          // Only a worker that completed the item cleanly goes back;
          // anything that went wrong returns through Retire or Replace
          // below.
          queue.Put(worker);
          // Counted only on success, so retried items add to progress once; with 10 items, the 5th
          // success reports 0.5.
          var done = Interlocked.Increment(ref completed);
          // Min guards the fraction against ever reporting above 1.
          status.PercentComplete = Math.Min(1f, done / (float)total);
        }
        catch (OperationCanceledException)
        {
          // The worker is stopped rather than returned, since its in-flight request was abandoned;
          // a failure while stopping must not hide the cancellation.
          try { worker.Stop(); } catch { }

          throw;
        }
        catch (Exception ex)
        {
          // Remember the item and the error so the item is retried in a
          // later round.
          var fault = ex as KaldiWorkerFaultedException;
          // A non-fault exception is still treated as a worker fault when the process has exited
          // or reports an error, so a dead worker is never handed to Replace.
          if (fault is null && (worker.HasExited || worker.HasError))
          {
            // The worker died without raising a fault, so synthesize one
            // from the worker's own diagnostics.
            fault = new KaldiWorkerFaultedException(
              worker.Error ?? "worker process exited unexpectedly",
              worker.ProcessId,
              default,
              ex);
          }

          if (fault is not null)
          {
            if (fault.IsResourceExhaustion)
            {
              // Set from several parallel bodies; it only ever goes from false to true, so racing
              // writes agree.
              sawResourceExhaustion = true;
            }

            // A faulted worker is retired, which may shrink the pool; the returned capacity is
            // what the next round will use.
            var capacityAfter = queue.Retire(worker, fault);
            var cause = fault.IsResourceExhaustion ? "ran out of memory" : "crashed";
            gentleLogger?.AppendLine(
              $"[decoder/aligner] {stage} - worker {fault.ProcessId} {cause} ({fault.Error}); reducing worker pool to {capacityAfter}.");
            Log.Warning(
              $"ProSync {stage}: Kaldi worker {fault.ProcessId} {cause}; worker pool reduced to {capacityAfter}.",
              LogAspect.Transcription,
              fault.Error);
            failed.Add((item, fault));
          }
          else
          {
            // The item failed but the worker process has not faulted:
            // replace it and retry the item later.
            var capacityAfter = queue.Replace(worker, ex);
            gentleLogger?.AppendLine(
              $"[decoder/aligner] {stage} - worker {worker.ProcessId} replaced after error: {ex.Message} (pool stays at {capacityAfter}).");
            failed.Add((item, ex));
          }
        }
      });

      // The loop ends only when a whole round succeeds; every item is then counted as completed.
      if (failed.IsEmpty)
      {
        break;
      }

      // With MaxAttempts of 4, rounds 1 to 4 run and a failure in round 4 throws instead of
      // retrying.
      if (attempt >= MaxAttempts)
      {
        throw CreateExhaustedException(
          stage,
          failed.Select(f => f.Error).ToList(),
          failed.Count,
          attempt,
          queue.Capacity,
          sawResourceExhaustion);
      }

      // Only this round's failures carry forward; items that succeeded are never run again.
      pending = failed.Select(f => f.Item).ToList();
      attempt++;
    }

    // Forces exactly 1 at the end, including for an empty item list where no body ran.
    status.PercentComplete = 1f;
  }

  /// <summary>
  /// Runs one round of items, unwrapping a lone cancellation out of the
  /// <see cref="AggregateException"/> that <c>Parallel.ForEach</c>
  /// produces so callers see a clean
  /// <see cref="OperationCanceledException"/>.
  /// </summary>
  private static void RunRound<T>(
    IReadOnlyList<T> items,
    int parallelism,
    CancellationToken ct,
    Action<T> body)
  {
    try
    {
      Parallel.ForEach(
        items,
        new ParallelOptions { MaxDegreeOfParallelism = parallelism, CancellationToken = ct },
        body);
    }
    catch (AggregateException ex) when (ex.InnerExceptions.Count > 0 && ex.InnerExceptions.All(e => e is OperationCanceledException))
    {
      // Rethrows the first cancellation with its original stack trace instead of wrapping it.
      ExceptionDispatchInfo.Capture(ex.InnerExceptions[0]).Throw();
    }
  }

  private static KaldiRetriesExhaustedException CreateExhaustedException(
    string stage,
    List<Exception> errors,
    int failedCount,
    int attempts,
    int capacity,
    bool sawResourceExhaustion)
  {
    // Counts crashes for the message; this includes faults synthesized from a dead worker.
    var workerErrors = errors.OfType<KaldiWorkerFaultedException>().ToList();
    // The list is never empty here because the caller only calls this when the final round failed;
    // the bag gives no order, so "last" is whichever entry enumerates last.
    var last = errors[^1];
    var lastError = last is KaldiException kaldi
      ? kaldi.Error
      : last.Message;

    string message;
    // Out of memory takes priority over the crash message, even if it came from an earlier round
    // than the final failures.
    if (sawResourceExhaustion)
    {
      message =
        $"ProSync {stage} stopped: the transcription worker ran out of memory, even after reducing " +
        $"the worker pool to {capacity}. {failedCount} chunk(s) could not be processed after {attempts} attempts. " +
        $"Close other applications (or lower the ProSync resource utilization setting) and try again. Last worker error: {lastError}";
    }
    else if (workerErrors.Count > 0)
    {
      message =
        $"ProSync {stage} stopped: the transcription worker crashed {workerErrors.Count} time(s); " +
        $"{failedCount} chunk(s) could not be processed after {attempts} attempts " +
        $"(worker pool is {capacity}). Last worker error: {lastError}";
    }
    else
    {
      message =
        $"ProSync {stage} failed on {failedCount} chunk(s) after {attempts} attempts: {lastError}";
    }

    return new KaldiRetriesExhaustedException(message, lastError, errors, failedCount, attempts, capacity, sawResourceExhaustion);
  }
}
