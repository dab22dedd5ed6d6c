using System.Data;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using Microsoft.Data.Sqlite;
using OblaRo.Collections;
using OblaRo.Extensions;
using OblaRo.IO;
using OblaRo.Logging;
using OblaRo.Models;
using OblaRo.Settings;
using OblaRo.Threading;
using SQLitePCL;
using IsolationLevel = System.Data.IsolationLevel;

namespace OblaRo.Data;

[ServiceRegistration(CreationPolicy.PerDependency, typeof(ISqliteDatabase))]
public class SqliteDatabase : SqlFileDatabase, ISqliteDatabase
{
	/// <summary>
	/// Filled in by IsOnNetworkShare on first use and kept for the object's lifetime; null means
	/// the check has not run yet.
	/// </summary>
	private bool? _isOnNetworkShare;

	public SqliteDatabase(string path, DatabaseSettings settings, IDataContext dataContext)
		: base(path, settings, new SqliteExpressionProvider(), dataContext)
	{
		ReadIsolationLevel = IsolationLevel.ReadCommitted;
		WriteIsolationLevel = IsolationLevel.Serializable;
	}


	#region Database methods

	public override DatabaseJournalMode GetJournalMode(IDbConnection conn)
	{
		try
		{
			using var cmd = conn.CreateCommand();
			cmd.CommandText = "PRAGMA journal_mode";

			// Uppercasing makes the comparisons independent of the case SQLite reports, so "wal"
			// still maps to WriteAheadLog.
			var mode = cmd.ExecuteScalar().ToString().ToUpper();

			if (mode == "WAL")
				return DatabaseJournalMode.WriteAheadLog;
			if (mode == "TRUNCATE")
				return DatabaseJournalMode.Truncate;
			if (mode == "PERSIST")
				return DatabaseJournalMode.Persist;
			if (mode == "DELETE")
				return DatabaseJournalMode.Delete;

			// Other modes such as MEMORY or OFF end here; this plain Exception is not a
			// SqliteException, so HandleError ignores it and it is rethrown unchanged.
			throw new Exception("Unknown journal mode: " + mode);
		}
		catch (Exception ex)
		{
			// HandleError throws its own exception type for a recognised SqliteException code and
			// simply returns for anything else, so the bare throw then rethrows the original with
			// its stack intact.
			HandleError(ex, null, false, false);
			throw;
		}
	}

	public override void SetJournalMode(IDbConnection conn, DatabaseJournalMode journalMode)
	{
		try
		{
			using var cmd = conn.CreateCommand();
			// The mode text comes from the expression provider passed to the base constructor.
			cmd.CommandText = "PRAGMA journal_mode=" + Expr.JournalMode(journalMode);
			cmd.ExecuteNonQuery();
		}
		catch (Exception ex)
		{
			HandleError(ex, null, false, false);
			throw;
		}
	}

	#endregion
	#region ISqlDatabaseEngine methods

	/// <summary>
	/// Read operations pass the transaction's retry flag and isWrite false, so a Busy error becomes
	/// a DatabaseBusyException marked non-retryable when the transaction disallows retries.
	/// </summary>
	public override int Count(ITransaction txn, IRecordSource source, IRecordFilter filter, CancellationToken token)
	{
		try
		{
			return base.Count(txn, source, filter, token);
		}
		catch (Exception ex)
		{
			HandleError(ex, source, txn.IsRetryAllowed, false);
			throw;
		}
	}

	public override Dictionary<int, int> SelectMaxByParentKey(ITransaction txn, IChildSource source, string fieldNameMax, int[] parentKeys, CancellationToken token)
	{
		try
		{
			return base.SelectMaxByParentKey(txn, source, fieldNameMax, parentKeys, token);
		}
		catch (Exception ex)
		{
			HandleError(ex, source, txn.IsRetryAllowed, false);
			throw;
		}
	}

	public override Dictionary<int, int> SelectCountByParentKey(ITransaction txn, IChildSource source, int[] parentKeys, CancellationToken token)
	{
		try
		{
			return base.SelectCountByParentKey(txn, source, parentKeys, token);
		}
		catch (Exception ex)
		{
			HandleError(ex, source, txn.IsRetryAllowed, false);
			throw;
		}
	}

	public override Dictionary<int, TValue> SelectFieldByPrimaryKey<TValue>(ITransaction txn, IRecordSource source, string fieldName, IRecordRange range, CancellationToken token)
	{
		try
		{
			return base.SelectFieldByPrimaryKey<TValue>(txn, source, fieldName, range, token);
		}
		catch (Exception ex)
		{
			HandleError(ex, source, txn.IsRetryAllowed, false);
			throw;
		}
	}

	public override IReadOnlyArray<IRecord> Select(ITransaction txn, IRecordSource source, IRecordRange range, IExecutionStatus status)
	{
		try
		{
			return base.Select(txn, source, range, status);
		}
		catch (Exception ex)
		{
			HandleError(ex, source, txn.IsRetryAllowed, false);
			throw;
		}
	}

	public override IAsyncEnumerable<IRecord> SelectAsync(ITransaction txn, IRecordSource source, IRecordRange range, IExecutionStatus status)
	{
		try
		{
			// This try only covers building the sequence; errors raised while it is enumerated
			// surface later in MoveNextAsync and are caught by WrapSelectAsync.
			return WrapSelectAsync(txn, source, base.SelectAsync(txn, source, range, status));
		}
		catch (Exception ex)
		{
			HandleError(ex, source, txn.IsRetryAllowed, false);
			throw;
		}
	}

	/// <summary>
	/// The yield return sits outside the try because C# forbids yield return inside a try that has
	/// a catch, so only MoveNextAsync is guarded. [EnumeratorCancellation] forwards a consumer's
	/// token to the inner enumerator.
	/// </summary>
	private async IAsyncEnumerable<IRecord> WrapSelectAsync(ITransaction txn, IRecordSource source, IAsyncEnumerable<IRecord> records, [EnumeratorCancellation] CancellationToken token = default)
	{
		await using var e = records.GetAsyncEnumerator(token);
		while (true)
		{
			bool hasNext;
			try
			{
				hasNext = await e.MoveNextAsync();
			}
			catch (Exception ex)
			{
				HandleError(ex, source, txn.IsRetryAllowed, false);
				throw;
			}

			// Ending here disposes the inner enumerator through the await using.
			if (hasNext == false)
				yield break;

			yield return e.Current;
		}
	}

	/// <summary>
	/// Write operations pass isWrite true, so an IoErr becomes a DatabaseWriteException rather than
	/// a read exception.
	/// </summary>
	public override IReadOnlyArray<IRecord> Update(ITransaction txn, IRecordSource source, IReadOnlyArray<IRecord> records, CancellationToken token)
	{
		try
		{
			return base.Update(txn, source, records, token);
		}
		catch (Exception ex)
		{
			HandleError(ex, source, txn.IsRetryAllowed, true);
			throw;
		}
	}

	public override IReadOnlyArray<IRecord> Insert(ITransaction txn, IRecordSource source, IReadOnlyArray<IRecord> records, CancellationToken token)
	{
		try
		{
			return base.Insert(txn, source, records, token);
		}
		catch (Exception ex)
		{
			HandleError(ex, source, txn.IsRetryAllowed, true);
			throw;
		}
	}

	public override void Delete(ITransaction txn, IRecordSource source, IReadOnlyArray<int> primaryKeys, CancellationToken token)
	{
		try
		{
			base.Delete(txn, source, primaryKeys, token);
		}
		catch (Exception ex)
		{
			HandleError(ex, source, txn.IsRetryAllowed, true);
			throw;
		}
	}

	public override int DeleteWhere(ITransaction txn, IRecordSource source, IRecordFilter filter, CancellationToken token = default)
	{
		try
		{
			return base.DeleteWhere(txn, source, filter, token);
		}
		catch (Exception ex)
		{
			HandleError(ex, source, txn.IsRetryAllowed, true);
			throw;
		}
	}

	public override ITransaction BeginTransaction(DatabaseAccess access = DatabaseAccess.Unspecified, bool disallowRetries = false, int? userId = null, int? transactionId = null)
	{
		try
		{
			return base.BeginTransaction(access, disallowRetries, userId, transactionId);
		}
		catch (Exception ex)
		{
			// No transaction exists yet, so retry permission is taken from disallowRetries instead
			// of txn.IsRetryAllowed.
			HandleError(ex, null, !disallowRetries, false);
			throw;
		}
	}

	public override void CommitTransaction(ITransaction txn)
	{
		try
		{
			base.CommitTransaction(txn);
		}
		catch (Exception ex)
		{
			// Busy at commit time gets its own exception type; it is checked before HandleError,
			// which would otherwise turn it into a DatabaseBusyException.
			if (ex is SqliteException sqlEx && sqlEx.HasResultCode(SqliteResultCode.Busy))
				throw new DatabaseCommitBusyException(sqlEx, !txn.IsRetryAllowed);

			HandleError(ex, null, txn.IsRetryAllowed, true);
			throw;
		}
	}

	public override bool HasColumn(IRecordSource source, string columnName, CancellationToken token)
	{
		try
		{
			// Opens its own read-only connection through Connect, so the access gate applies here
			// too.
			using var conn = Connect(DatabaseAccess.ReadOnly);
			using var cmd = conn.CreateCommand();
			cmd.CommandText = "PRAGMA table_info(" + source.Location + ")";
			using var reader = cmd.ExecuteReader();
			while (reader.Read())
			{
				if (String.Equals(reader["name"]?.ToString(), columnName, StringComparison.OrdinalIgnoreCase))
					return true;
			}
			return false;
		}
		catch (Exception ex)
		{
			HandleError(ex, source, true, false);
			throw;
		}
	}

	public override void AddTextColumn(IRecordSource source, string columnName, int? length, CancellationToken token)
	{
		try
		{
			base.AddTextColumn(source, columnName, length, token);
		}
		catch (Exception ex)
		{
			// Schema changes count as writes and are always marked retryable, independent of any
			// transaction.
			HandleError(ex, source, true, true);
			throw;
		}
	}

	public override void AddIntegerColumn(IRecordSource source, string columnName, bool nullable, int? defaultValue, CancellationToken token)
	{
		try
		{
			base.AddIntegerColumn(source, columnName, nullable, defaultValue, token);
		}
		catch (Exception ex)
		{
			HandleError(ex, source, true, true);
			throw;
		}
	}

	public override void AddDateTimeColumn(IRecordSource source, string columnName, CancellationToken token)
	{
		try
		{
			base.AddDateTimeColumn(source, columnName, token);
		}
		catch (Exception ex)
		{
			HandleError(ex, source, true, true);
			throw;
		}
	}

	#endregion
	#region Database connections

	protected override IDbConnection CreateConnection(DatabaseAccess access)
	{
		// Example: @"\\?\UNC\srv\share\a.db" keeps path[8..] = "srv\share\a.db" and becomes
		// @"\\srv\share\a.db"; @"\\?\C:\a.db" drops four characters and becomes "C:\a.db".
		var path = Path ?? throw new InvalidOperationException("No path is set.");
		// Strip Windows \\?\ long-path prefix -- SqliteConnection's native parser does not handle it
		if (Globals.Platform.Runtime.IsWindows)
		{
			// \\?\UNC\server\share\... --> \\server\share\...
			if (path.StartsWith(@"\\?\UNC\", StringComparison.OrdinalIgnoreCase))
				path = @"\\" + path[8..];
			// \\?\C:\... --> C:\...
			else if (path.StartsWith(@"\\?\"))
				path = path[4..];
		}

		var p = FileManager.PreparePath(path, PathPrepareFlags.Literal);
		var builder = new SqliteConnectionStringBuilder
		{
			DataSource = p,
			Mode = SqliteOpenMode.ReadWrite,
			Pooling = true,
			DefaultTimeout = 1,
			ForeignKeys = false
		};
		return new SqliteConnection(builder.ToString());
	}

	/// <summary>
	/// A null timeout makes the gate wait fall back to Settings.Timeout.
	/// </summary>
	protected override IDbConnection Connect(DatabaseAccess access = DatabaseAccess.Unspecified)
		=> Connect(access, waitTimeout: null);

	/// <summary>
	/// Opens a (tightened) connection under this database's cross process access gate. The gate is acquired first; if it cannot be obtained within <paramref name="waitTimeout"/> a
	/// <see cref="DatabaseGateTimeoutException"/> is thrown before any connection or transaction is opened. The gate is disposed with the returned connection. Pass
	/// <c>waitTimeout: TimeSpan.Zero</c> for fail fast (transaction workers), or omit for the database's own <see cref="DatabaseSettings.Timeout"/>.
	/// </summary>
	protected override IDbConnection Connect(DatabaseAccess access, TimeSpan? waitTimeout, bool gated = true)
	{
		var gate = gated && GateConnections
			? DatabaseAccessGate.Enter(Path, waitTimeout ?? Settings.Timeout)
			: null; // gate acquired first; a timeout here throws before any connection is opened

		// conn stays null until base.Connect succeeds, and the catch block uses that to decide
		// whether the gate is released through the connection or directly.
		SqliteConnection conn = null;
		try
		{
			conn = (SqliteConnection)base.Connect(access);

			// Tie the gate's lifetime to the connection
			if (gate is not null)
				conn.Disposed += (_, _) => gate.Dispose();

			// Register SQLite custom functions
			SqliteFunctions.Register(conn);

			using var cmd = conn.CreateCommand();

			// Increase page cache size to 50 MB (~6400 pages at 8 KB page size)
			cmd.CommandText = "PRAGMA cache_size=-50000";
			cmd.ExecuteNonQuery();

			// Set in both directions because pooling can hand back a native connection that still
			// has query_only ON from earlier read-only use.
			cmd.CommandText = access == DatabaseAccess.ReadOnly ? "PRAGMA query_only=ON" : "PRAGMA query_only=OFF";
			cmd.ExecuteNonQuery();

			// Only writable connections change the journal mode, and Default leaves the file's
			// existing mode untouched.
			if (access == DatabaseAccess.Unspecified && Settings.JournalMode != DatabaseJournalMode.Default)
			{
				cmd.CommandText = "PRAGMA journal_mode=" + Expr.JournalMode(Settings.JournalMode);
				cmd.ExecuteNonQuery();
			}

			return conn;
		}
		catch (Exception ex)
		{
			if (conn is not null)
				conn.Dispose(); // Also disposes the gate registered above
			else
				gate?.Dispose();

			// A failure to connect counts as a write only when the connection was requested for
			// Unspecified access.
			HandleError(ex, null, true, access == DatabaseAccess.Unspecified);
			throw;
		}
	}

	protected override IDisposable EnterWorkGate(bool disallowRetries)
	{
		if (!GateConnections)
			return null; // Local files: SQLite's own WAL/file locking suffices

		// Without gating this returns null. With disallowRetries the wait is zero, so a held gate
		// fails at once instead of waiting Settings.Timeout.
		return DatabaseAccessGate.Enter(Path, disallowRetries ? TimeSpan.Zero : Settings.Timeout);
	}

	protected override IDbTransaction BeginWorkTransaction(IDbConnection connection, DatabaseAccess access)
	{
		try
		{
			return base.BeginWorkTransaction(connection, access);
		}
		catch (Exception ex)
		{
			HandleError(ex, null, true, access == DatabaseAccess.Unspecified);
			throw;
		}
	}

	private bool IsOnNetworkShare => _isOnNetworkShare ??= ComputeIsOnNetworkShare(Path);

	/// <summary>
	/// A UNC path counts as a network share immediately. Otherwise the rooted path's drive type
	/// decides, so a mapped network drive such as a letter drive backed by a share also returns
	/// true. Any failure while resolving the path or drive yields false.
	/// </summary>
	private bool ComputeIsOnNetworkShare(string path)
	{
		if (String.IsNullOrEmpty(path))
			return false;

		if (FileManager.IsUncPath(path))
			return true;

		try
		{
			var fullPath = System.IO.Path.GetFullPath(path);
			var root = System.IO.Path.GetPathRoot(fullPath);
			if (String.IsNullOrEmpty(root))
				return false;
			return new DriveInfo(root).DriveType == DriveType.Network;
		}
		catch (Exception)
		{
			// If we can't determine, assume not a network share
			return false;
		}
	}

	/// <summary>
	/// True when connections to this database are serialized behind the system-wide per database access gate. <see cref="SqliteDatabase"/> gates only when the database is on a network share.
	/// </summary>
	protected virtual bool GateConnections => Settings.SerializeNetworkAccess && IsOnNetworkShare;

	/// <summary>
	/// SqliteConnection.ClearPool identifies a pool by connection string, so these connections are
	/// created only to carry that string and are never opened.
	/// </summary>
	public virtual void ReleaseFileHandles()
	{
		// Writable connections, e.g. backup, remove_redundant_files.sql
		using (var conn = (SqliteConnection)CreateConnection(DatabaseAccess.Unspecified))
			SqliteConnection.ClearPool(conn);

		// Read-only connections
		// Why? To enable de-referencing the database in the case of a database restore
		using (var conn = (SqliteConnection)CreateConnection(DatabaseAccess.ReadOnly))
			SqliteConnection.ClearPool(conn);
	}

	protected override IDbTransaction BeginDbTransaction(IDbConnection connection, DatabaseAccess access, IsolationLevel isolationLevel)
	{
		// Only non-Unspecified access takes this path; Unspecified work uses the base class's
		// transaction.
		if (access != DatabaseAccess.Unspecified && connection is SqliteConnection conn)
		{
			// Deferred transaction; the first read below takes the snapshot.
			var trans = conn.BeginTransaction(isolationLevel, deferred: true);
			try
			{
				// Explicitly lock a read snapshot.
				using (var cmd = conn.CreateCommand())
				{
					cmd.Transaction = trans;
					// Reading schema_version touches the database header, which starts the read
					// transaction now. Later reads in this transaction therefore see the database
					// as it was at this moment.
					cmd.CommandText = "PRAGMA schema_version";
					cmd.ExecuteScalar();
				}

				return trans;
			}
			catch
			{
				// Disposing the transaction rolls it back before the exception propagates.
				trans.Dispose();
				throw;
			}
		}

		return base.BeginDbTransaction(connection, access, isolationLevel);
	}

	protected override IDbDataParameter CreateParameter() => new SqliteParameter();

	/// <summary>
	/// The caller disposes the returned Disposer when the command finishes, which ends the polling
	/// loop below.
	/// </summary>
	protected override IDisposable WatchForCancellation(IDbCommand cmd, CancellationToken token)
	{
		var watcher = new Disposer();

		// This cast check runs before the token test, so a non-SQLite command throws even when the
		// token cannot be canceled.
		var sqlConn = (cmd as SqliteCommand)?.Connection ?? throw new InvalidOperationException("Connection is not SQLite.");

		if (token.CanBeCanceled == false)
			return watcher;

		// The registration interrupts as soon as cancellation is signalled. The polling loop
		// repeats the interrupt every 100 ms so that a statement started after the first interrupt
		// is stopped too.
		var registration = token.Register(() => { InterruptConnection(sqlConn); });

		Task.Run(() =>
		{
			try
			{
				while (watcher.IsDisposed == false)
				{
					// A false return means the connection was closed on another thread, so polling
					// stops; the finally block still removes the registration.
					if (token.IsCancellationRequested && InterruptConnection(sqlConn) == false)
						return;

					System.Threading.Thread.Sleep(100);
				}
			}
			finally
			{
				registration.Dispose();
			}
		})
		.HandleFaulted(LogAspect.Database);

		return watcher;
	}

	public override void Recover(IExecutionStatus status)
	{
		// Wraps a string in single quotes for /bin/sh, turning each embedded quote into '\''. For
		// example, a'b becomes 'a'\''b'.
		static string ShQuote(string s) => "'" + s.Replace("'", @"'\''") + "'";

		status.Message = "Starting sqlite recovery";

		// This folder becomes the working directory, so the ./sqlite3 form used on macOS resolves
		// inside it.
		var binRoot = System.IO.Path.Combine(FileManager.Paths.InstallFolder, $"sqlite-{Globals.Platform.Runtime.GetArchitectureName(true)}");
		var sqliteBin = FileManager.PreparePath("sqlite3", PathPrepareFlags.Executable);

		var oldPath = Path;
		var ext = System.IO.Path.GetExtension(oldPath);

		// Example: for dir/case.db the candidate paths are dir/case.recovered.db and
		// dir/case.original.db, each passed through GetFirstAvailableFilePath.
		var recoveredPath = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(oldPath), System.IO.Path.GetFileNameWithoutExtension(oldPath));
		var newPath = FileManager.GetFirstAvailableFilePath($"{recoveredPath}.recovered{ext}");
		var backupPath = FileManager.GetFirstAvailableFilePath($"{recoveredPath}.original{ext}");
		var error = String.Empty;

		// sqlite-${noarch}/sqlite3 db.cue  '.recover' | sqlite-${noarch}/sqlite3 db_recovered.cue
		ProcessStartInfo psi;
		// Every platform other than macOS takes the cmd.exe branch, and there the paths are
		// wrapped in double quotes instead.
		if (Globals.IsPlatformRuntimeMacOs)
		{
			psi = new ProcessStartInfo("/bin/sh");
			psi.ArgumentList.Add("-c");
			psi.ArgumentList.Add($"./{sqliteBin} {ShQuote(oldPath)} '.recover' | ./{sqliteBin} {ShQuote(newPath)}");
		}
		else
		{
			// The '/C' needs to be part of Arguments and not an ArgumentList element,
			// otherwise the quoting will get messed up
			psi = new ProcessStartInfo("cmd.exe") { Arguments = $"/C {sqliteBin} \"{oldPath}\" \".recover\" | {sqliteBin} \"{newPath}\"" };
		}

		Process p = null;

		// This ends up getting captured when OblaRo generates the error report
		status.Message = "> " + psi.FileName + " " + (psi.ArgumentList.Count > 0 ? String.Join(' ', psi.ArgumentList) : psi.Arguments);

		psi.RedirectStandardInput = true;
		psi.RedirectStandardOutput = true;
		psi.RedirectStandardError = true;
		psi.WindowStyle = ProcessWindowStyle.Hidden;
		psi.UseShellExecute = false;
		psi.CreateNoWindow = true;
		psi.WorkingDirectory = binRoot;

		try
		{
			p = Process.Start(psi);
			var stdout = p.StandardOutput;
			var stderr = p.StandardError;

			// Stdout is drained and discarded so the child cannot stall on a full pipe. Stderr is
			// kept for the failure message.
			_ = stdout.ReadToEndAsync();
			var errorTask = stderr.ReadToEndAsync();

			// Polls once a second; after Kill the loop keeps waiting until the process has
			// actually exited.
			while (p.WaitForExit(1000) == false)
			{
				if (status.CancellationToken.IsCancellationRequested)
					p.Kill();
			}

			if (status.CancellationToken.IsCancellationRequested == false)
				error = errorTask.GetAwaiter().GetResult();
		}
		finally
		{
			p?.Close();
		}

		// Cancellation throws here, before any file is moved, so the original database stays where
		// it was.
		status.ThrowIfCancellationRequested();

		status.Message = "Cleaning up";
		// Success is judged only by whether the recovered file exists, and the captured stderr
		// text is attached on failure.
		if (FileManager.IsFile(newPath) == false)
			throw new Exception("The recovery process failed: " + error);

		status.PercentComplete = 0.5f;
		// The hook runs while the recovered copy is still at newPath and the original is
		// untouched, and it receives the second half of the progress range.
		OnRecoveryComplete(newPath, status.ToRange(0.5f));

		// Closes pooled native handles so that no connection still holds the original file while
		// it is renamed.
		SqliteConnection.ClearAllPools();

		// The original is kept under backupPath, then the recovered file takes over the original
		// name.
		if (FileManager.IsFile(oldPath))
			File.Move(oldPath, backupPath);

		File.Move(newPath, oldPath);

		status.Message = "Recovery complete";
	}

	protected virtual void OnRecoveryComplete(string recoveredPath, IExecutionStatus status)
	{
	}

	public override void Optimize(DatabaseOptimizationOptions options, IExecutionStatus status)
	{
		// A null options value means a full optimisation.
		options ??= DatabaseOptimizationOptions.Full();

		try
		{
			using var conn = Connect(DatabaseAccess.Unspecified);
			using var cmd = conn.CreateCommand();

			// A single writable connection and command serve every step, so one watcher covers
			// cancellation for all of them.
			using var cancellationWatcher = WatchForCancellation(cmd, status.CancellationToken);

			if (options.Vacuum)
			{
				// SQLite recommendeds using PAGE_SIZE to 4KB for newer versions of SQLite
				// https://www.sqlite.org/pgszchng2016.html
				cmd.CommandText = "PRAGMA page_size";
				var pageSize = Convert.ToInt32(cmd.ExecuteScalar());
				// The page size is only ever raised, never lowered. A new size only applies to an
				// existing file when the file is rebuilt, which is why it is set just before
				// VACUUM.
				if (pageSize < Constants.CaseDatabasePageSize)
				{
					if (options.Silent == false)
						status.Message = $"> PRAGMA page_size = {Constants.CaseDatabasePageSize}; (was {pageSize})";

					cmd.CommandText = $"PRAGMA page_size = {Constants.CaseDatabasePageSize}";
					cmd.ExecuteNonQuery();
				}

				if (options.Silent == false)
					status.Message = "> VACUUM;";

				cmd.CommandText = "VACUUM";
				var result = cmd.ExecuteScalar();
				if (options.Silent == false)
					status.Message = result?.ToString() ?? String.Empty;

				// The vacuum step accounts for half of the progress.
				status.PercentComplete += 0.5f;
			}

			if (options.AnalysisLimit == DatabaseAnalysisLimit.Quick)
			{
				if (options.Silent == false)
					status.Message = "> PRAGMA analysis_limit = 400;";

				cmd.CommandText = "PRAGMA analysis_limit = 400";
				cmd.ExecuteNonQuery();

				// https://www.sqlite.org/pragma.html#pragma_optimize
				if (options.Silent == false)
					status.Message = "> PRAGMA optimize;";

				cmd.CommandText = "PRAGMA optimize";
				cmd.ExecuteNonQuery();
			}
			else if (options.AnalysisLimit != DatabaseAnalysisLimit.None)
			{
				if (options.Silent == false)
					status.Message = "> ANALYZE;";

				cmd.CommandText = "ANALYZE";

				using var reader = cmd.ExecuteReader();
				while (reader.Read())
				{
					if (options.Silent == false)
					{
						// The second column of each returned row becomes the status message.
						string error = reader[1].ToString();
						status.Message = error ?? String.Empty;
					}
				}
			}
		}
		catch (Exception ex)
		{
			HandleError(ex, null, true, true);
			throw;
		}
	}

	#endregion
	#region Private methods

	/// <summary>
	/// Checks run in a fixed order and the first match throws. HandleResultCode compares only the
	/// low byte when the requested code has no extended bits, so extended variants of a primary
	/// code land in the same branch. Unmatched codes and non-SQLite exceptions return, leaving the
	/// caller to rethrow.
	/// </summary>
	protected virtual void HandleError(Exception e, IRecordSource source, bool canRetry, bool isWrite)
	{
		if (e is not SqliteException ex)
			return;

		// sqlite3_interrupt from WatchForCancellation surfaces here and is reported as an ordinary
		// cancellation.
		if (ex.HasResultCode(SqliteResultCode.Interrupt))
			throw new OperationCanceledException("The database operation was canceled.", ex);

		if (ex.HasResultCode(SqliteResultCode.Busy))
			throw new DatabaseBusyException(ex, !canRetry);

		if (ex.HasResultCode(SqliteResultCode.Corrupt))
			throw new DatabaseCorruptException(ex);

		if (ex.HasResultCode(SqliteResultCode.NotADb))
			throw new DatabaseException("The case database file is not a SQLite database."
				+ Str.Nl2 + "The file may have been overwritten, truncated or replaced by another program. If the case was just created, the case template in the OblaRo installation may be damaged; reinstalling OblaRo replaces it."
				+ Str.Nl2 + Path, false, ex.SqliteErrorCode, ex);

		if (ex.HasResultCode(SqliteResultCode.CantOpen))
		{
			// A more specific unavailability exception wins when TryCreate produces one; otherwise
			// a general open failure is reported.
			var unavailable = DatabaseUnavailableException.TryCreate(Path, FileManager, ex);
			if (unavailable is not null)
				throw unavailable;

			throw new DatabaseReadException("The case database could not be opened. Another program may be using the file, or you may not have permission to open it."
				+ Str.Nl2 + Path, ex, true);
		}

		if (ex.HasResultCode(SqliteResultCode.IoErr))
		{
			var message = isWrite ? DatabaseWriteException.GetDefaultMessage(source) : DatabaseReadException.GetDefaultMessage();

			// At most one hint is added; the location hint takes precedence over the path-length
			// hint.
			if (IsLocationPossiblyTheProblem(SqliteResultCode.IoErr))
			{
				message += Str.Nl2
						+ "If this problem persists, try moving your case to a folder on your system drive (such as your desktop).";
			}
			else if (IsPathLengthPossiblyTheProblem(SqliteResultCode.IoErr))
			{
				message += Str.Nl2
						+ "If this problem persists, try moving your case to a folder with a shorter path (such as your desktop).";
			}

			if (isWrite)
				throw new DatabaseWriteException(message, ex);

			throw new DatabaseReadException(message, ex, !canRetry);
		}

		if (ex.HasResultCode(SqliteResultCode.Error_Retry))
			throw new DatabaseException("An unknown database error occurred.", canRetry, ex.SqliteErrorCode);

		if (ex.HasResultCode(SqliteResultCode.ReadOnly))
		{
			var message = ex.Message;

			var folder = System.IO.Path.GetDirectoryName(Path);
			// The SQLite message is replaced with a permission hint when the path has no folder or
			// that folder is not writable.
			if (folder is null || FileManager.CanWriteToFolder(folder) == false)
			{
				message = "Unable to save to the case database."
					+ Str.Nl2 + "Please ensure that you have write permission to the case folder.";
			}

			throw new DatabaseException(message, canRetry, ex.SqliteErrorCode);
		}
	}

	private bool IsLocationPossiblyTheProblem(SqliteResultCode errorCode)
	{
		if (errorCode == SqliteResultCode.IoErr)
		{
			if (Globals.Platform.Runtime.IsWindows)
			{
				var driveLetter = "C:";
				var isDesktopOnCDrive = DataContext.FileManager.Paths.DesktopFolder.StartsWith(driveLetter, StringComparison.OrdinalIgnoreCase);
				// Despite its name, this variable is true when the case path starts with C:,
				// either plain or behind the \\?\ prefix.
				var isCaseNotOnCDrive = Path is not null && (Path.StartsWith(driveLetter, StringComparison.OrdinalIgnoreCase) || Path.StartsWith(@"\\?\" + driveLetter, StringComparison.OrdinalIgnoreCase));

				return isDesktopOnCDrive && isCaseNotOnCDrive == false;
			}
		}

		return false;
	}

	private bool IsPathLengthPossiblyTheProblem(SqliteResultCode errorCode)
	{
		if (errorCode == SqliteResultCode.IoErr)
		{
			if (Globals.Platform.Runtime.IsWindows)
			{
				// A null Path makes the lifted comparison false.
				return Path?.Length > Constants.Windows.MaxPath;
			}
		}

		return false;
	}

	internal static bool InterruptConnection(SqliteConnection conn)
	{
		// This call is least likely to throw but will cancel a pending statement
		// especially when called from within the cancellation token callback.
		try
		{
			// Returns true also when there is nothing to interrupt, such as a null handle or a
			// connection that is not open.
			var db = conn.Handle;
			if (db is not null && conn.State == ConnectionState.Open)
			{
				raw.sqlite3_interrupt(db);
			}

			return true;
		}
		catch (InvalidOperationException)
		{
			// The connection must have been closed by a different thread...
			return false;
		}
	}

	#endregion
}
