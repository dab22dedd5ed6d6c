/*
 * Exception for a lock file that could not be taken within its time or attempts, keeping the path,
 * mode, elapsed time, attempt count and last underlying error.
 */
namespace OblaRo.IO;

using System.IO;

public sealed class LockFileBusyException : IOException
{
  public LockFileBusyException(string path, LockFileMode mode, TimeSpan duration, int attempts, Exception lastFailure)
    : base(BuildMessage(path, mode, duration, attempts, lastFailure), lastFailure)
  {
    LockPath = path;
    Mode = mode;
    Duration = duration;
    Attempts = attempts;
  }

  public string LockPath { get; }
  public LockFileMode Mode { get; }
  public TimeSpan Duration { get; }
  public int Attempts { get; }

  /// <summary>
  /// Any mode other than WriteExclusive is described as shared. Seconds are shown with one decimal,
  /// e.g. 2.5 s.
  /// </summary>
  private static string BuildMessage(string path, LockFileMode mode, TimeSpan duration, int attempts, Exception lastFailure)
  {
    string modeText = mode == LockFileMode.WriteExclusive ? "exclusive" : "shared";
    string cause = lastFailure is null
      ? "no error was reported"
      : $"last error: {lastFailure.GetType().Name}: {lastFailure.Message}";

    return $"Could not take the {modeText} lock on '{path}' after {duration.TotalSeconds:N1} s" +
      $" and {attempts} attempt(s); {cause}";
  }
}
