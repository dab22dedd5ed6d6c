using OblaRo.IO;
using System;
using System.IO;
using Microsoft.Data.Sqlite;

namespace OblaRo.Data
{
  /// <summary>
  /// Reports that the case database file has disappeared from under an open case, distinctly from
  /// other <see cref="DatabaseException">database failures</see>.
  /// </summary>
  /// <remarks>
  /// Two conditions are reported separately: the <i>case folder</i> no longer exists (it was
  /// moved, renamed or deleted, or its drive was disconnected), or the folder is reachable but the
  /// <i>database</i> inside it is gone.
  /// </remarks>
  public class DatabaseUnavailableException : DatabaseException
  {
    /// <summary>
    /// Starts true for every instance; only code in this assembly can clear it.
    /// </summary>
    public bool HadGracePeriod { get; internal set; } = true;

    public DatabaseUnavailableException(DatabaseUnavailableReason reason, string databasePath,
      string syncProvider = null, Exception innerException = null)
      : base(BuildMessage(reason, databasePath, syncProvider),
        canRetry: false,
        errorCode: ((innerException as SqliteException)?.SqliteErrorCode ?? 0),
        innerException: innerException)
    {
      Reason = reason;
      DatabasePath = databasePath;
      SyncProvider = syncProvider;
    }

    public DatabaseUnavailableReason Reason { get; }
    public string DatabasePath { get; }
    /// <summary>
    /// Derived from the database path on each read, not stored.
    /// </summary>
    public string FolderPath => GetFolder(DatabasePath);
    public string SyncProvider { get; }

    public string Title =>
      Reason == DatabaseUnavailableReason.FolderNotFound ? "Case Folder Not Found" : "Case Database Not Found";

    /// <summary>
    /// Classifies a missing case database as one of the two conditions here.
    /// <see langword="null"/> when the database is in fact present, or when its location cannot
    /// be inspected.
    /// </summary>
    public static DatabaseUnavailableException TryCreate(string databasePath, IFileManager fileManager,
      Exception cause = null)
    {
      // Blank paths cannot be classified, so null is returned and the caller reports the original
      // failure.
      if (string.IsNullOrWhiteSpace(databasePath))
        return null;

      DatabaseUnavailableReason reason;
      string folder;

      try
      {
        // The file exists again, for example after a brief disconnect, so this is not a
        // missing-database case.
        if (File.Exists(databasePath))
          return null;

        var caseFolder = GetFolder(databasePath);

        if (Directory.Exists(caseFolder))
        {
          reason = DatabaseUnavailableReason.FileNotFound;
          folder = caseFolder;
        }
        else
        {
          reason = DatabaseUnavailableReason.FolderNotFound;
          // The sync-provider check needs an existing folder. This is null when no ancestor
          // exists, such as a disconnected drive, and then the check is skipped.
          folder = GetNearestExistingFolder(caseFolder);
        }
      }
      catch (Exception)
      {
        // The location could not be inspected at all, so no classified message applies.
        return null;
      }

      string syncProvider = null;

      try
      {
        syncProvider = folder == null ? null : fileManager?.GetCloudSyncProvider(folder);
      }
      catch (Exception)
      {
        // The sync provider only colours the message; an unreadable drive or a throwing file
        // manager must not stop the original failure from being reported.
      }

      return new DatabaseUnavailableException(reason, databasePath, syncProvider, cause);
    }

    private static string GetFolder(string databasePath)
    {
      // GetDirectoryName returns null for a root path, so the path itself is used.
      return Path.GetDirectoryName(databasePath) ?? databasePath;
    }

    /// <summary>
    /// Walks up from the missing case folder to the nearest ancestor that does exist.
    /// </summary>
    private static string GetNearestExistingFolder(string folder)
    {
      // Stops when GetDirectoryName returns null or empty at the root.
      for (var ancestor = Path.GetDirectoryName(folder); !string.IsNullOrEmpty(ancestor); ancestor = Path.GetDirectoryName(ancestor))
      {
        if (Directory.Exists(ancestor))
          return ancestor;
      }

      return null;
    }

    private static string BuildMessage(DatabaseUnavailableReason reason, string databasePath,
      string syncProvider)
    {
      // A missing folder gets its own message; every other reason uses the missing-database
      // wording below.
      if (reason == DatabaseUnavailableReason.FolderNotFound)
      {
        var why = syncProvider == null
          ? "It may have been moved, renamed or deleted, or its drive may be disconnected."
          : $"It was in a location synced by {syncProvider}, which may have moved or renamed it. " +
            "OblaRo cases should not be kept in a synced folder.";

        return
          "OblaRo can no longer find the folder for this case:" + Str.Nl2 +
          GetFolder(databasePath) + Str.Nl2 +
          why + " Changes can't be saved until the folder is available again.";
      }

      var moved = syncProvider == null
        ? "Another program may have moved or replaced it. If this folder is synced by " +
          "Dropbox, OneDrive or a similar app, move the case to a folder that is not synced."
        : $"This folder is synced by {syncProvider}, which may have moved or replaced the " +
          "database while the case was open. OblaRo cases should not be kept in a synced " +
          "folder; move the case to a folder that is not synced.";

      return
        "The case database is missing from the case folder:" + Str.Nl2 +
        databasePath + Str.Nl2 +
        moved + " Changes can't be saved until the database is available again.";
    }
  }
}
