using System.Data.Common;

namespace OblaRo.Data
{
  /// <summary>
  /// Reports a <b>write</b> that could not be saved because the case is in use by another computer.
  /// </summary>
  public class DatabaseCommitBusyException : DatabaseBusyException
  {
    /// <summary>The default value of <see cref="MaxRetries"/>.</summary>
    public const int DefaultMaxRetries = 3;

    public DatabaseCommitBusyException(DbException innerException, bool doNotRetry = false)
      : base(GetDefaultMessage(), innerException, doNotRetry)
    {
      // The retry count is fixed at the default; no constructor takes another value.
      MaxRetries = DefaultMaxRetries;
    }

    /// <summary>
    /// How many times the save was attempted on this computer after the first attempt reported a
    /// busy database, before the case is said to be in use elsewhere.
    /// </summary>
    public new int MaxRetries { get; }

    /// <summary>
    /// This hides the base method, so each type keeps its own wording.
    /// </summary>
    public static new string GetDefaultMessage()
    {
      return
        "Your changes could not be saved because the case is in use by another computer. Please try again.";
    }
  }
}
