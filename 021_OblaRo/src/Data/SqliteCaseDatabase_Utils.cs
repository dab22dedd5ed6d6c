using System;
using System.Collections.Generic;
using System.Linq;
using OblaRo.Collections;
using OblaRo.Models;
using OblaRo.Threading;
using OblaRo.Extensions;
using OblaRo.Logging;
using static OblaRo.Threading.ExecutionStatusExtensions;
using System.Data;
using System.Data.Common;
using Microsoft.Data.Sqlite;
using Humanizer;

namespace OblaRo.Data;

/// <summary>
/// Provides an API for accessing databases that record case information.
/// </summary>
public partial class SqliteCaseDatabase : SqliteDatabase, ISqliteCaseDatabase
{
  /// <summary>
  /// Takes in pending search changes, rebuilds the index or repairs it as needed.
  /// Call this with the database open for writing.
  /// </summary>
  /// <param name="rebuild">Whether to build the index from scratch.</param>
  /// <param name="status">An interface for reporting progress.</param>
  private void EnsureSearchIndex(IDbCommand cmd, bool rebuild, IExecutionStatus status)
  {
    using (WatchForCancellation(cmd, status.CancellationToken))
    {
      HashSet<string> present = ReadSearchSchema(cmd);
      bool exists = SearchIndexObjects.All(present.Contains);
      // Any leftover legacy table or trigger counts as stale and forces this pass.
      bool hasStaleObjects = present.Contains(LegacySearchIndexTable) ||
        LegacySearchTriggers.Any(present.Contains);

      // Nothing missing, nothing stale, nothing asked for
      if(exists && !hasStaleObjects && !rebuild)
        return;

      // One savepoint covers rename, drop, create before the bulk rebuild. A crash mid-way
      // can then only undo the swap, never leave the database with neither index
      Execute(cmd, "SAVEPOINT search_index");
      try
      {
        // An absent index always needs a full build.
        bool rebuilt = rebuild || !exists;
        foreach(string trigger in LegacySearchTriggers)
          Execute(cmd, $"DROP TRIGGER IF EXISTS {trigger}");

        if(present.Contains(LegacySearchIndexTable))
        {
          // An index with its own row identifiers and its triggers is trustworthy; anything else
          // gets dropped and built afresh to a verified state
          if(LegacySearchTriggers.All(present.Contains) && !present.Contains(SearchIndexTable))
          {
            Execute(cmd, $"ALTER TABLE {LegacySearchIndexTable} RENAME TO {SearchIndexTable}");
            // The renamed index keeps its content, so it is rebuilt only when a rebuild was asked
            // for. Without this, the missing new table would force a full rebuild.
            rebuilt = rebuild;
          }
          else
          {
            Execute(cmd, $"DROP TABLE {LegacySearchIndexTable}");
          }
        }

        foreach(string sql in SearchIndexDdl)
        {
          // Cancellation checked between steps since the triggers can take a while on large case databases
          status.ThrowIfCancellationRequested();
          Execute(cmd, sql);
        }

        if(rebuilt)
        {
          status.ThrowIfCancellationRequested();
          status.Message = "Building the search index...";
          // Block size tracks the database page size; a mismatched block does not work reliably
          cmd.CommandText = "PRAGMA page_size";
          var pageSize = Convert.ToInt32(cmd.ExecuteScalar());
          // The block size must be set before 'rebuild' so the freshly written segments use it.
          Execute(cmd, $"INSERT INTO {SearchIndexTable}({SearchIndexTable}, rank) " +
            $"VALUES('pgsz', {GetSearchIndexBlockSize(pageSize)})");
          // 'rebuild' reloads the whole index from its content table, and 'optimize' then merges
          // the resulting segments.
          Execute(cmd, $"INSERT INTO {SearchIndexTable}({SearchIndexTable}) VALUES('rebuild')");
          Execute(cmd, $"INSERT INTO {SearchIndexTable}({SearchIndexTable}) VALUES('optimize')");
        }

        if(rebuilt || !exists)
        {
          // Pending changes were just reflected in the rebuilt index (or there were none to reflect)
          Execute(cmd, $"DELETE FROM {SearchLogTable}");
          // Both flags reset because the log is now empty.
          IsSearchReplayDue = false;
          _hasSearchReplayFailed = false;
        }

        Execute(cmd, "RELEASE search_index");
      }
      catch
      {
        try
        {
          // ROLLBACK TO leaves the savepoint open, so RELEASE is still needed to pop it. Failures
          // here are swallowed so the original exception is what propagates.
          Execute(cmd, "ROLLBACK TO search_index");
          Execute(cmd, "RELEASE search_index");
        }
        catch(Exception) { }
        throw;
      }
    }
  }

  /// <summary>
  /// Executes a statement that returns no rows.
  /// </summary>
  private static void Execute(IDbCommand cmd, string sql)
  {
    // The command is reused as is, so any parameters already on it stay attached.
    cmd.CommandText = sql;
    cmd.ExecuteNonQuery();
  }

  /// <summary>
  /// Folds pending search changes into the index within the transaction, then commits it.
  /// A replay that cannot be applied leaves the changes logged for the next chance.
  /// </summary>
  /// <param name="txn">The transaction to commit.</param>
  public override void CommitTransaction(ITransaction txn)
  {
    // Read-only commits skip the replay. Replay failures other than busy are handled inside and
    // never stop the commit.
    if(txn is Transaction dbtxn && dbtxn.IsWriteable)
    {
      GetDb(txn, out var connection, out var transaction);
      using(var cmd = transaction.CreateCommand())
      {
        ReplaySearchLog(cmd);
      }
    }

    base.CommitTransaction(txn);
  }

  /// <summary>
  /// Folds any pending search changes into the index now instead of waiting for the next time
  /// a database is opened. Cheap when there is nothing pending, which is what ordinary opens find.
  /// </summary>
  /// <param name="status">An interface for reporting progress.</param>
  /// <returns>True when nothing remains pending afterwards.</returns>
  public bool ReplaySearchLog(IExecutionStatus status)
  {
    try
    {
      using(IDbConnection conn = Connect())
      {
        using(var cmd = conn.CreateCommand())
        {
          using(WatchForCancellation(cmd, status.CancellationToken))
          {
            long pending = CountSearchLog(cmd);
            // No transaction is taken when there is nothing to do. An absent log returns false, an
            // empty one true.
            if(pending <= 0)
              return pending == 0;

            // The write lock is taken up front, and the replay recounts under it so no change can
            // slip in between.
            Execute(cmd, "BEGIN IMMEDIATE");
            try
            {
              bool applied = ReplaySearchLog(cmd);
              // Commits even when the replay reported failure, since its savepoint was already
              // rolled back.
              Execute(cmd, "COMMIT");
              return applied;
            }
            catch
            {
              try { Execute(cmd, "ROLLBACK"); }
              catch(Exception) { }
              throw;
            }
          }
        }
      }
    }
    catch(Exception e)
    {
      HandleError(e);
      throw;
    }
  }

  /// <summary>
  /// The number of changes waiting to be taken in. Negative when the log table is absent, which is
  /// how these database files look until their first upgrade.
  /// </summary>
  private static long CountSearchLog(IDbCommand cmd)
  {
    cmd.CommandText = $"SELECT count(*) FROM {SearchLogTable}";
    try
    {
      return Convert.ToInt64(cmd.ExecuteScalar());
    }
    catch(SqliteException e) when(e.SqliteErrorCode == SQLitePCL.raw.SQLITE_ERROR)
    {
      return -1;
    }
  }

  /// <summary>
  /// Takes pending changes into the index and clears the log, or rebuilds when the two disagree.
  /// </summary>
  /// <returns>True when the index and the log agree afterwards.</returns>
  private bool ReplaySearchLog(IDbCommand cmd)
  {
    long pending = CountSearchLog(cmd);
    // A missing log table is left alone and IsSearchReplayDue is not touched.
    if(pending < 0)
      return false;
    if(pending == 0)
    {
      IsSearchReplayDue = false;
      return true;
    }

    Execute(cmd, "SAVEPOINT search_replay");
    try
    {
      cmd.CommandText = "SELECT ifnull(max(AutoId), 0) FROM L2Media";
      // The highest page AutoId bounds how many changes can still be tied to specific pages.
      long maxPageId = Convert.ToInt64(cmd.ExecuteScalar());

      // Worked case: 5000 logged changes against a highest page AutoId of 1200 goes straight to a
      // full rebuild. The ifnull makes an empty L2Media count as 0, so any pending change then
      // rebuilds.
      if(pending > maxPageId)
      {
        // More changes than rows can be tied back to specific pages, so rebuild outright
        Execute(cmd, $"INSERT INTO {SearchIndexTable}({SearchIndexTable}) VALUES('rebuild')");
      }
      else
      {
        // Op 0 becomes the FTS5 'delete' command and any other Op yields NULL, which is a plain
        // insert. Ordering by Seq makes an update's delete of the old values land before the
        // insert of the new ones.
        Execute(cmd,
          $@"INSERT INTO {SearchIndexTable}({SearchIndexTable}, rowid, Name, BatesNumber)
SELECT CASE Op WHEN 0 THEN 'delete' END, RowId, Name, BatesNumber
FROM {SearchLogTable} ORDER BY Seq");
      }

      // Clearing is safe whenever all the changes were covered under this lock. The check above
      // made sure of it, even before the rebuild branch.
      Execute(cmd, $"DELETE FROM {SearchLogTable}");
      Execute(cmd, "RELEASE search_replay");
      IsSearchReplayDue = false;
      _hasSearchReplayFailed = false;
      return true;
    }
    catch(SqliteException e) when(!e.HasResultCode(SqliteResultCode.Busy))
    {
      // The rows stay logged, and setting this keeps searches from trusting the index
      // until the database is reindexed
      Execute(cmd, "ROLLBACK TO search_replay");
      Execute(cmd, "RELEASE search_replay");
      _hasSearchReplayFailed = true;
      // Cleared on failure too; _hasSearchReplayFailed now carries the state.
      IsSearchReplayDue = false;
      Log.Warning($"The page search index could not take in {pending} change(s); " +
        $"searches read the table until the database is reindexed: {e.Message}", LogAspect.Database);
      return false;
    }
  }

  /// <summary>
  /// Whether the index exists, has taken in all pending changes and passes its integrity check.
  /// Reports corruption as a state rather than as an exception.
  /// </summary>
  internal SearchIndexState CheckSearchIndex(IDbCommand cmd)
  {
    if(!ReadSearchSchema(cmd).Contains(SearchIndexTable))
      return SearchIndexState.None;
    // An absent log (-1) also counts as Behind.
    if(CountSearchLog(cmd) != 0L)
      return SearchIndexState.Behind;

    // The first writes of an FTS5 table do not fail on a damaged shadow table; the corruption
    // shows at the first search, so ask that here instead
    try
    {
      Execute(cmd, $"INSERT INTO {SearchIndexTable}({SearchIndexTable}, rank) VALUES('integrity-check', 1)");
      return SearchIndexState.Current;
    }
    catch(SqliteException e) when(e.SqliteErrorCode == SQLitePCL.raw.SQLITE_CORRUPT)
    {
      // Only corruption maps to Damaged. Any other failure propagates to the caller.
      return SearchIndexState.Damaged;
    }
  }

  /// <summary>
  /// Finds which of the search objects exist. Names are constants, not input.
  /// </summary>
  private static HashSet<string> ReadSearchSchema(IDbCommand cmd)
  {
    IEnumerable<string> names = SearchIndexObjects
      .Concat(LegacySearchTriggers)
      .Append(LegacySearchIndexTable);
    // Ignoring case matches SQLite, which treats object names case-insensitively but stores them
    // as written.
    var present = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

    // Names are spliced in as literals, which holds only because they are constants.
    cmd.CommandText = "SELECT name FROM sqlite_master WHERE name IN (" +
      string.Join(", ", names.Select(n => "'" + n + "'")) + ")";
    using(IDataReader reader = cmd.ExecuteReader())
    {
      while(reader.Read())
        present.Add(reader.GetString(0));
      return present;
    }
  }

  /// <summary>
  /// Reports the state of the search index. The outcome of the health check is not affected.
  /// </summary>
  private void ReportSearchIndex(IDbCommand cmd, bool silent, IExecutionStatus status)
  {
    try
    {
      status.ThrowIfCancellationRequested();
      using(WatchForCancellation(cmd, status.CancellationToken))
      {
        SearchIndexState state = CheckSearchIndex(cmd);
        // Silent mode still runs the check, so its cost is paid, but nothing is reported.
        if(silent)
          return;
        status.Message = state switch
        {
          SearchIndexState.Current => "Page search index is healthy.",
          SearchIndexState.Behind => "Page search index is waiting to take in changes; " +
            "searches read the pages directly meanwhile.",
          SearchIndexState.Damaged => "Page search index does not match the pages. " +
            "Searches still find every page, only slowly. Reindexing the database rebuilds it.",
          _ => "Page search index is not present."
        };
      }
    }
    catch(OperationCanceledException) { throw; }
    catch(Exception) { /* A problem with the search index never fails the health check */ }
  }

  /// <summary>
  /// <inheritdoc/>
  /// </summary>
  public DatabaseHealthInfo CheckCanOpen()
  {
    try
    {
      using(IDbConnection conn = Connect())
      {
        using(var cmd = conn.CreateCommand())
        {
          // Mapping and schema parsing are lazy, so the stored SQL is parsed here rather
          // than hitting the user later inside a repository query
          cmd.CommandText = "PRAGMA schema_version";
          // Reading the schema version forces the stored schema to be parsed now.
          cmd.ExecuteScalar();
          cmd.CommandText = "SELECT count(*) FROM sqlite_master";
          cmd.ExecuteScalar();
          return DatabaseHealthInfo.Ok(DatabaseHealthCheckLevel.Default);
        }
      }
    }
    catch(DatabaseBusyException)
    {
      // Probably opened in another application
      throw;
    }
    catch(Exception e)
    {
      // A busy failure leaves as DatabaseBusyException; anything else becomes a failed result.
      HandleBusy(e);
      return new DatabaseHealthInfo(DatabaseHealthCheckLevel.Default, false, false, e.Message);
    }
  }

  /// <summary>
  /// Converts the most visible failure into the exception higher layers look for.
  /// </summary>
  private void HandleBusy(Exception ex)
  {
    if(ex is SqliteException sex)
    {
      if(sex.HasResultCode(SqliteResultCode.Busy))
        throw new DatabaseBusyException(sex, false);
    }
  }

  /// <summary>
  /// <inheritdoc/>
  /// </summary>
  public DatabaseHealthInfo CheckHealth(DatabaseHealthCheckLevel level, bool silent, IExecutionStatus status)
  {
    status.ThrowIfCancellationRequested();

    try
    {
      using(IDbConnection conn = Connect())
      {
        using(var cmd = conn.CreateCommand())
        {

          // Levels are ordered: Default and below run quick_check, up to IntegrityCheck the
          // whole-file check, above that the per-table pass.
          if(level <= DatabaseHealthCheckLevel.Default)
          {
            // Report the SQL statements so the user knows what we're doing
            if(!silent)
              status.Message = "> PRAGMA quick_check;";

            cmd.CommandText = "PRAGMA quick_check";

            // Using ExecuteScalar here showed returned zero records in testing
            try
            {
              using(WatchForCancellation(cmd, status.CancellationToken))
              {
                using(IDataReader reader = cmd.ExecuteReader())
                {
                  while(reader.Read())
                  {
                    string result = reader[0].ToString();
                    // Empty or null result rows count as ok.
                    if(result != "ok" && !string.IsNullOrEmpty(result))
                      return new DatabaseHealthInfo(level, false, false, result);
                  }
                }
              }
            }
            catch(Exception e)
            {
              // Rethrow cancellation exceptions so the outer generic handler won't
              // convert to an error
              status.ThrowIfCancellationRequested();

              HandleBusy(e);
              return new DatabaseHealthInfo(level, false, false, e.Message);
            }
            return DatabaseHealthInfo.Ok(level);
          }
          else
          {
            // Do not display progress when report is silent
            var issues = new List<string>();
            bool passed = true;

            if(!silent)
              status.Message = "> PRAGMA integrity_check;";
            cmd.CommandText = "PRAGMA integrity_check";
            try
            {
              using(IDataReader reader = cmd.ExecuteReader())
              {
                while(reader.Read())
                {
                  string result = reader[0].ToString();
                  if(result != "ok" && !string.IsNullOrEmpty(result))
                  {
                    issues.Add(result);
                    if(!silent)
                      status.Message = result;
                    passed = false;
                  }
                }
              }
            }
            catch(Exception e)
            {
              HandleBusy(e);
              issues.Add(e.Message);
              if(!silent)
                status.Message = e.Message;
              passed = false;
            }

            // Shallow check can be done without checking indexes
            if(level <= DatabaseHealthCheckLevel.IntegrityCheck)
            {
              if(!passed)
              {
                if(!silent)
                  status.Message = "Database has problems.";
                return new DatabaseHealthInfo(level, passed, false, issues.AsReadOnlyArray());
              }
              else
              {
                if(!silent)
                  status.Message = "Database is healthy.";
                return DatabaseHealthInfo.Ok(level);
              }
            }
            else
            {
              // Check tables individually
              var tableInfos = new List<DatabaseTableHealthInfo>();
              var locations = RecordSourceLocations.All;
              float twidth = 1f / (locations.Count + 1);

              status.PercentComplete = twidth;

              // A location listed twice is checked once.
              foreach(RecordSourceLocation location in locations.Distinct())
              {
                var tissues = new List<string>();
                bool tpassed = true;

                status.ThrowIfCancellationRequested();

                if(!silent)
                  status.Message = $"> PRAGMA integrity_check({location});";

                cmd.CommandText = $"PRAGMA integrity_check({location});";
                DatabaseTableHealthInfo info;

                try
                {
                  using(IDataReader reader = cmd.ExecuteReader())
                  {
                    while(reader.Read())
                    {
                      string result = reader[0].ToString();
                      if(result != "ok" && !string.IsNullOrEmpty(result))
                      {
                        tissues.Add(result);
                        tpassed = false;
                        if(!silent)
                          status.Message = result;
                      }
                    }
                  }
                }
                catch(Exception e)
                {
                  HandleBusy(e);
                  tissues.Add(e.Message);
                  tpassed = false;
                  if(!silent)
                    status.Message = e.Message;
                }

                cmd.CommandText = CreateCountSql(location.ToString());
                try
                {
                  // A count beyond Int32 overflows and is recorded as a table issue with an
                  // unknown count.
                  int recordCount = Convert.ToInt32(cmd.ExecuteScalar());
                  info = new DatabaseTableHealthInfo(location, tpassed, recordCount, tissues.AsReadOnlyArray());
                }
                catch(Exception e)
                {
                  HandleBusy(e);
                  tissues.Add(e.Message);
                  tpassed = false;
                  if(!silent)
                    status.Message = e.Message;
                  info = new DatabaseTableHealthInfo(location, tpassed, null, tissues.AsReadOnlyArray());
                }

                if(!silent)
                {
                  if(info.RecordCount.HasValue)
                    status.Message = $"{location} table has {"record".ToQuantity(info.RecordCount!.Value)}.";
                  else
                    status.Message = $"{location} table has unknown record count.";

                  if(tpassed)
                    status.Message = $"{location} table is healthy.";
                  else
                    status.Message = $"{location} table has problems.";
                }

                tableInfos.Add(info);
                status.PercentComplete += twidth;
              }
              status.PercentComplete += twidth;

              // The search index state never changes the outcome; cancellation still propagates.
              ReportSearchIndex(cmd, silent, status);

              // One failing table fails the whole result, even when the whole-file check passed.
              if(tableInfos.Any(t => !t.IsOk))
                passed = false;

              if(!silent)
              {
                if(passed)
                  status.Message = "Database is healthy.";
                else
                  status.Message = "Database has problems.";
              }

              return new DatabaseHealthInfo(level, tableInfos.AsReadOnlyArray(), passed, false, issues.AsReadOnlyArray());
            }
          }
        }
      }
    }
    catch(Exception e)
    {
      HandleError(e);
      throw;
    }
  }

  /// <summary>
  /// Optimizes the database in the specified ways.
  /// </summary>
  public override void Optimize(DatabaseOptimizationOptions? options, IExecutionStatus status)
  {
    // A null options value means a full optimization.
    if(options == null)
      options = DatabaseOptimizationOptions.Full(false);

    bool hasdeletions = false;

    try
    {
      // Not using repositories in this context
      using(ITransaction txn = BeginTransaction())
      {
        if(options.PurgeOrphanedRecords)
        {
          PurgeOrphanedRecords(txn, options.Silent, status.ToRange(0.15f));
        }

        if (options.PurgeInvalidRecords)
        {
          hasdeletions |= PurgeRecordsWithInvalidAttachments(txn, options.Silent, status.ToRange(0.15f));
        }

        if (options.RebuildChildCounts)
        {
          int c1 = UpdateChildCounts(txn, DataContext.RecordSources.L1Media);
          int c2 = UpdateChildCounts(txn, DataContext.RecordSources.L2Media);
          int c3 = UpdateChildCounts(txn, DataContext.RecordSources.L3Media);
          int c4 = UpdateChildCounts(txn, DataContext.RecordSources.Notebooks);
          // Any updated child count sets the flag.
          hasdeletions |= ((c1 + c2 + c3 + c4) > 0);
        }

        status.PercentComplete = 0.5f;
        // The CommitTransaction override folds pending search changes in before committing.
        CommitTransaction(txn);
      }
    }
    catch(Exception e)
    {
      HandleError(e);
      throw;
    }

    // Run base optimization
    base.Optimize(options, status.ToRange(0.5f));
  }

  /// <summary>
  /// <inheritdoc/>
  /// </summary>
  public void RecreateIndices(IReadOnlyArray<RecordSourceLocation> sources, IExecutionStatus status)
  {
    try
    {
      using(IDbConnection conn = Connect())
      {
        using(var cmd = conn.CreateCommand())
        {
          // With 9 distinct sources each step is 0.1: nine reach 0.9 and ANALYZE supplies the
          // final 0.1.
          float twidth = 1f / (sources.Count + 1);
          status.PercentComplete = 0;
          status.Message = "Reindexing database...";

          foreach(RecordSourceLocation source in sources.Distinct())
          {
            status.ThrowIfCancellationRequested();
            status.Message = $"Reindexing database ({source})";
            RecreateIndices(source, cmd);
            status.PercentComplete += twidth;
          }

          // The index covers L2Media, so it is rebuilt only when that table was reindexed.
          if(sources.Contains(RecordSourceLocation.L2Media))
          {
            // Forces a full rebuild even when the index is current.
            EnsureSearchIndex(cmd, true, status);
          }

          status.Message = "Optimizing database...";
          cmd.CommandText = "ANALYZE";
          status.ThrowIfCancellationRequested();
          using(WatchForCancellation(cmd, status.CancellationToken))
          {
            cmd.ExecuteNonQuery();
            status.PercentComplete += twidth;
          }
        }
      }
    }
    catch(Exception e)
    {
      HandleError(e);
      throw;
    }
  }

  /// <summary>
  /// <inheritdoc/>
  /// </summary>
  public void PurgeCaseActivity(DateTime? threshold, IExecutionStatus status)
  {
    try
    {
      // A null threshold becomes DateTime.MinValue, so only activity stamped at that instant or
      // earlier is deleted.
      threshold ??= DateTime.MinValue;

      // Not using repositories in this context
      using(ITransaction txn = BeginTransaction())
      {
        GetDb(txn, out _, out var transaction);

        using(var cmd = transaction.CreateCommand())
        {
          string p1 = "@threshold";
          cmd.CommandText = $"DELETE FROM Activity WHERE ActivityOn <= {p1}";
          cmd.Parameters.Add(CreateParameter(p1, new DataValue(threshold.Value)));
          status.ThrowIfCancellationRequested();
          using(WatchForCancellation(cmd, status.CancellationToken))
          {
            cmd.ExecuteNonQuery();
            // Committing inside the watch lets cancellation interrupt the search replay the commit
            // runs.
            CommitTransaction(txn);
          }
        }
      }
    }
    catch(Exception e)
    {
      HandleError(e);
      throw;
    }
  }
  protected override void OnRecoveryComplete(string recoveredPath, IExecutionStatus status)
  {
    base.OnRecoveryComplete(recoveredPath, status);

    // Ensure that database supports queries we need
    var upgradeSettings = new Settings.DatabaseSettings();
    upgradeSettings.SetDefaults();
    var recoveredDB = DataContext.GetCaseDatabase(recoveredPath, upgradeSettings);

    // Upgrade to latest schema, rebuild the search index and see if the recovered database works
    bool isHealthy = false;
    // An upgrade is attempted only on a file that first passes the whole-file check.
    if(recoveredDB.CheckHealth(DatabaseHealthCheckLevel.IntegrityCheck, false, status).IsOk)
    {
      try
      {
        recoveredDB.Upgrade(DataContext, ExecutionStatus.None);
        recoveredDB.EnsureSearchIndex(true, status);
        isHealthy = recoveredDB.CheckHealth(DatabaseHealthCheckLevel.RecordCounts, false, status).IsOk;
      }
      catch(Exception) { }
    }
    
    // Discard the recovered file
    if(!isHealthy)
    {
      // Handles are released first because an open handle can block the delete on platforms that
      // lock open files.
      recoveredDB.ReleaseFileHandles();
      System.IO.File.Delete(recoveredPath);
      throw new Exception("The recovered database failed health check.");
    }
  }

  private bool PurgeRecordsWithInvalidAttachments(ITransaction txn, bool silent, IExecutionStatus status)
  {
    var l2Results = SelectMediaIdsHavingMissingAttachments(txn, status.CancellationToken);
    var l4Results = SelectNotebookIdsHavingMissingAttachments(txn, status.CancellationToken);
    var results = ReadOnlyArray.Concat(l2Results, [l4Results]);

    if(results.Count == 0)
      return false;

    if(!silent)
      status.Message = $"Found {results.Count} purgeable deletions.";

    // Parents of deleted records get their child counts refreshed unless they are being deleted
    // themselves. Empty parents mark top-level records.
    var parentIds = results.Select(r => r.Parent).Except(results)
      .Where(i => !i.IsEmpty)
      .ToReadOnly();

    var groups = results.GroupBy(i => ((IRecordSourceProvider)DataContext.RecordSources).GetSource(i.RecordType));
    foreach(var g in groups)
    {
      var ids = g.SelectToArray(i => i.PrimaryKey).AsReadOnlyArray();
      Delete(txn, g.Key, ids, status.CancellationToken);
    }

    groups = parentIds.GroupBy(i => ((IRecordSourceProvider)DataContext.RecordSources).GetSource(i.RecordType));
    foreach(var g in groups)
    {
      var ids = g.SelectToArray(i => i.PrimaryKey).AsReadOnlyArray();
      UpdateChildCounts(txn, g.Key, ids, status.CancellationToken);
    }

    return true;
  }

  private void PurgeOrphanedRecords(ITransaction txn, bool silent, IExecutionStatus status)
  {
    GetDb(txn, out var conn, out var transaction);

    using(var cmd = conn.CreateCommand())
    {
      // Microsoft.Data.Sqlite requires a command on a connection with a pending transaction to
      // carry that transaction.
      cmd.Transaction = transaction;

      // The levels are purged top down, so records orphaned by one deletion are found by the next
      // query in this same pass.
      var l2s = SelectPrimaryKeys("select l2.AutoId from l2media l2 left outer join L1Media l1 on l1.AutoId = l2.L1Id where l1.AutoId is null", cmd);
      
      if(!silent)
        status.Message = $"Found {l2s.Count} purgeable L2Media records.";

      DeleteByPrimaryKey(l2s, RecordSourceLocation.L2Media, cmd);

      var l3s = SelectPrimaryKeys("select l3.AutoId from l3media l3 left outer join L2Media l2 on l2.AutoId = l3.L2Id where l2.AutoId is null", cmd);

      if(!silent)
        status.Message = $"Found {l3s.Count} purgeable L3Media records.";

      DeleteByPrimaryKey(l3s, RecordSourceLocation.L3Media, cmd);

      var l4s = SelectPrimaryKeys("select l4.AutoId from l4media l4 left outer join L3Media l3 on l3.AutoId = l4.L3Id where l3.AutoId is null", cmd);

      if(!silent)
        status.Message = $"Found {l4s.Count} purgeable L4Media records.";

      DeleteByPrimaryKey(l4s, RecordSourceLocation.L4Media, cmd);

      IReadOnlyArray<int> notebooks;
      do
      {
        // Deleting a notebook can orphan its own children, so this repeats until a pass finds
        // none. A missing root over three levels takes three passes, the last one finding nothing.
        // Notebooks with ParentId 0 are top level and never match.
        notebooks = SelectPrimaryKeys("select n2.AutoId from Notebooks n2 left outer join Notebooks n1 on n1.AutoId = n2.ParentId where n2.ParentId <> 0 AND n1.AutoId is null", cmd);

        if(!silent)
          status.Message = $"Found {notebooks.Count} purgeable Notebook records.";

        DeleteByPrimaryKey(notebooks, RecordSourceLocation.Notebooks, cmd);
      } while(notebooks.Count > 0);

      // A limit with a nonzero L3Id must match both its L3 record and that record's L2. A limit
      // with L3Id 0 hangs off L2 directly and is checked by the next query.
      var limits_l3 = SelectPrimaryKeys("select l.AutoId from limits l left outer join L3Media l3 on l3.AutoId = l.L3Id AND l3.L2Id = l.L2Id where l.L3Id <> 0 AND l3.AutoId is null", cmd);
      var limits_l2 = SelectPrimaryKeys("select l.AutoId from limits l left outer join L2Media l2 on l2.AutoId = l.L2Id where l.L3Id = 0 AND l2.AutoId is null", cmd);
      var limits = ReadOnlyArray.Concat(limits_l3, [limits_l2]);

      if(!silent)
        status.Message = $"Found {limits.Count} purgeable Limit records.";

      DeleteByPrimaryKey(limits, RecordSourceLocation.Limits, cmd);
    }
  }
}
