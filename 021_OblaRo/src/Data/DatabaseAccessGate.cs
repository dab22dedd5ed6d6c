using OblaRo.Logging;
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Threading;

namespace OblaRo.Data
{
  /// <summary>
  /// Serializes access to a single case database across every context on this computer that
  /// points at it.
  /// </summary>
  /// <remarks>
  /// <para>
  /// Only one database connection at a time is allowed on a network case. The gate guards a
  /// connection's <i>lifetime</i>, not each statement. A caller must exit the gate before it
  /// prompts the user or exports &#x2014; a read context held open across user interaction would
  /// block every other operation against the case.
  /// </para>
  /// </remarks>
  internal static class DatabaseAccessGate
  {
    /// <summary>How long to wait before logging that an operation is stuck behind another one.</summary>
    internal static readonly TimeSpan StallWarningAfter = TimeSpan.FromSeconds(10);

    /// <summary>
    /// One semaphore per normalized path, compared without case, so two spellings of the same file
    /// share a gate. Entries are never removed; the dictionary grows with each distinct case
    /// opened.
    /// </summary>
    private static readonly ConcurrentDictionary<string, SemaphoreSlim> Gates =
      new ConcurrentDictionary<string, SemaphoreSlim>(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Waits for access to the case database at <paramref name="path"/>, giving up &#x2014; and
    /// reporting a busy condition &#x2014; after <paramref name="timeout"/>.
    /// Dispose the returned value to release access; it is safe to dispose more than once.
    /// </summary>
    public static IDisposable Enter(string path, TimeSpan timeout, CancellationToken token = default)
    {
      // GetOrAdd may run the factory twice under a race, but only one semaphore is stored and
      // returned to every caller.
      var gate = Gates.GetOrAdd(Normalize(path), _ => new SemaphoreSlim(1, 1));

      if (!Wait(gate, timeout, token, path))
        throw new DatabaseBusyException("The case database is still in use by another operation on this computer.");

      // The handle owns exactly one release of this gate; callers must not release the semaphore
      // themselves.
      return new Handle(gate);
    }

    /// <summary>Whether another operation on this computer is holding the case open right now.</summary>
    internal static bool IsHeld(string path)
    {
      // A count of zero means some caller holds the only slot. The answer can be stale by the time
      // it is read.
      return Gates.TryGetValue(Normalize(path), out var gate) && gate.CurrentCount == 0;
    }

    private static bool Wait(SemaphoreSlim gate, TimeSpan timeout, CancellationToken token, string path)
    {
      // A zero-timeout try first, so an uncontended entry never waits and never logs.
      if (gate.Wait(0, token))
        return true;

      // Another operation on this same computer is holding the case. Say so once, after a pause,
      // so a genuine stall is findable from the log rather than looking like a hung command.
      var stall = timeout < StallWarningAfter ? timeout : StallWarningAfter;

      // The first wait is capped at the shorter of the timeout and the warning delay. For example,
      // with a 30 s timeout it waits 10 s here, then 20 s below.
      if (gate.Wait(stall, token))
        return true;

      var remaining = timeout - stall;

      // With a timeout at or below the warning delay, nothing is left to wait for, so it gives up
      // without logging.
      if (remaining <= TimeSpan.Zero)
        return false;

      Log.Warning(
        $"Waited {StallWarningAfter.TotalSeconds:N0} s for another operation on this computer to release the " +
        $"case database '{path}'. One database connection at a time is allowed on a network case; a read " +
        "context held open across user interaction, a long export, or a nested connection would show here.");

      // A cancelled token makes these waits throw OperationCanceledException instead of returning
      // false.
      return gate.Wait(remaining, token);
    }

    private static string Normalize(string path)
    {
      try
      {
        // Relative paths and different separators resolve to one key, so the same case shares a
        // gate.
        return Path.GetFullPath(path);
      }
      catch (Exception)
      {
        // An unparseable path falls back to its raw text, which can give a separate gate from a
        // resolvable spelling of the same file.
        return path;
      }
    }

    private sealed class Handle : IDisposable
    {
      private SemaphoreSlim _gate;

      public Handle(SemaphoreSlim gate)
      {
        _gate = gate;
      }

      public void Dispose()
      {
        // Exchange clears the field atomically, so only the first Dispose releases. A second
        // release would raise the count above its maximum of one and throw.
        Interlocked.Exchange(ref _gate, null)?.Release();
      }
    }
  }
}
