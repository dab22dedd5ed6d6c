/*
 * Implements the record store on an ADO.NET SQL connection. Every data method resolves the
 * caller's Transaction to its IDbConnection and IDbTransaction through GetDb, builds SQL text with
 * CreateSelectSql, CreateCountSql or inline strings, runs it, and passes the command to
 * LogPerformance, which logs only operations slower than five seconds. Delete and the two Select
 * methods share the sorted _deleted key list under SyncLock, so rows deleted through this instance
 * stay hidden from its reads until the delete is rolled back or fails. Subclasses supply
 * parameters, cancellation watching and, optionally, transaction creation and a work gate.
 */
using System.Data;
using OblaRo.Collections;
using OblaRo.Extensions;
using OblaRo.IO;
using OblaRo.Logging;
using OblaRo.Models;
using OblaRo.Settings;
using OblaRo.Threading;

namespace OblaRo.Data;

/// <summary>
/// Subclasses must provide WatchForCancellation and CreateParameter, and may override transaction
/// creation, parameter conversion and SQL generation.
/// </summary>
public abstract class SqlFileDatabase : FileDatabase
{
	/// <summary>
	/// Record keys deleted through Delete in this instance, kept sorted and guarded by SyncLock.
	/// Select and SelectAsync skip records whose key is listed here. Keys are added before the SQL
	/// delete runs, and are removed again if the SQL delete throws or its transaction ends
	/// without a commit.
	/// </summary>
	private readonly List<RecordKey> _deleted = [];

	/// <summary>
	/// Used for transactions whose access is not Unspecified; WriteIsolationLevel is used for
	/// Unspecified access.
	/// </summary>
	protected IsolationLevel ReadIsolationLevel { get; set; } = IsolationLevel.ReadUncommitted;
	protected IsolationLevel WriteIsolationLevel { get; set; } = IsolationLevel.Serializable;
	protected int MaxInArgumentCount { get; set; } = 1000;
	protected int MaxIndexableLikeCount { get; set; } = 25;

	protected SqlFileDatabase(string path, DatabaseSettings settings, IDataExpressionProvider expressions, IDataContext dataContext)
		: base(path, settings, expressions, dataContext)
	{
	}

	#region FileDatabase

	#region Select

	public override int Count(ITransaction transaction, IRecordSource source, IRecordFilter? filter, CancellationToken token)
	{
		// A filter built for another source fails the check; a null filter passes.
		Guard.IsTrue(filter?.IsValidForSource(source) != false, priorityIfFail: LogLevel.Debug);

		// A filter known to match nothing returns 0 without touching the database.
		if (filter != null && filter.ExcludesAllRecords)
			return 0;

		GetDb(transaction, out IDbConnection _, out IDbTransaction txn);

		using (var cmd = txn.CreateCommand())
		{
			var start = DateTime.Now;
			var success = 0;
			try
			{
				// The RecordRange wraps only the filter, so the count carries no order or paging.
				cmd.CommandText = CreateCountSql(source.Location, new RecordRange(filter));
				var value = Convert.ToInt32(cmd.ExecuteScalar());
				success = 1;
				return value;
			}
			finally
			{
				// success.Of(1) records whether the single statement finished: 1 of 1 after a
				// result, 0 of 1 if it threw.
				LogPerformance(cmd, start, success.Of(1));
			}
		}
	}

	/// <summary>
	/// Returns, for each parent key that has child rows, the maximum of fieldNameMax among those
	/// rows. Parent keys with no rows are absent from the dictionary.
	/// </summary>
	public override Dictionary<int, int> SelectMaxByParentKey(ITransaction transaction, IChildSource source, string fieldNameMax, int[] parentKeys, CancellationToken token)
	{
		var results = new Dictionary<int, int>();

		var parentKeyField = source.FieldInfo.ParentForeignKeyField;
		Guard.IsNotNull(parentKeyField, priorityIfFail: LogLevel.Debug);

		Guard.IsNotNull(source.FieldInfo[fieldNameMax], priorityIfFail: LogLevel.Debug);

		GetDb(transaction, out IDbConnection _, out IDbTransaction txn);

		using (var cmd = txn.CreateCommand())
		{
			var range = new RecordRange(new ParentKeyInFilter(source, parentKeys));
			// Column 0 is the parent key and column 1 the aggregate, which the reader below relies
			// on.
			var fields = ReadOnlyArray.AsReadOnlyArray(parentKeyField.Name, Expr.Max(fieldNameMax));
			var orderField = parentKeyField.Name;
			// The fourth argument of CreateSelectSql is the GROUP BY field, so the rows are
			// grouped per parent key.
			cmd.CommandText = CreateSelectSql(fields, source.Location, range, orderField);
			var start = DateTime.Now;
			var success = 0;
			try
			{
				using (var rdr = cmd.ExecuteReader())
				{
					while (rdr.Read())
					{
						// Rows whose parent key is NULL are skipped, and a parent key appearing
						// twice is treated as an unexpected result.
						if (!rdr.IsDBNull(0))
						{
							var fKey = rdr.GetInt32(0);
							if (results.ContainsKey(fKey))
								Guard.ThrowUnexpected();

							var max = rdr.GetInt32(1);
							results.Add(fKey, max);
						}
					}
				}
				success = 1;
				return results;
			}
			finally
			{
				LogPerformance(cmd, start, success.Of(1));
			}
		}
	}

	/// <summary>
	/// Same grouping as SelectMaxByParentKey but with a row count per parent key; parents with no
	/// child rows do not appear, so callers must treat a missing key as zero.
	/// </summary>
	public override Dictionary<int, int> SelectCountByParentKey(ITransaction transaction, IChildSource source, int[] parentKeys, CancellationToken token)
	{
		var results = new Dictionary<int, int>();

		var parentKeyField = source.FieldInfo.ParentForeignKeyField;
		Guard.IsNotNull(parentKeyField, priorityIfFail: LogLevel.Debug);

		var range = new RecordRange(new ParentKeyInFilter(source, parentKeys));
		// An empty parent key list can yield a filter that excludes everything, which then returns
		// an empty dictionary without a query.
		if (range?.Filter?.ExcludesAllRecords == true)
			return results;

		GetDb(transaction, out IDbConnection _, out IDbTransaction txn);

		using (var cmd = txn.CreateCommand())
		{
			var fields = ReadOnlyArray.AsReadOnlyArray(parentKeyField.Name, Expr.Count(null));
			var orderField = parentKeyField.Name;
			cmd.CommandText = CreateSelectSql(fields, source.Location, range, orderField);
			var start = DateTime.Now;
			var success = 0;
			try
			{
				using (var rdr = cmd.ExecuteReader())
				{
					while (rdr.Read())
					{
						if (!rdr.IsDBNull(0))
						{
							var fKey = rdr.GetInt32(0);
							if (results.ContainsKey(fKey))
								Guard.ThrowUnexpected();

							var count = rdr.GetInt32(1);
							results.Add(fKey, count);
						}
					}
				}
				success = 1;
				return results;
			}
			finally
			{
				LogPerformance(cmd, start, success.Of(1));
			}
		}
	}

	/// <summary>
	/// Maps each primary key in the range to the value of one field, converted to TValue through
	/// DataValue.
	/// </summary>
	public override Dictionary<int, TValue> SelectFieldByPrimaryKey<TValue>(ITransaction transaction, IRecordSource source, string fieldName, IRecordRange? range, CancellationToken token)
	{
		// The source check runs only under a debugger.
		if (Guard.IsDebuggerAttached)
			Guard.IsTrue(range?.Filter?.IsValidForSource(source) != false, priorityIfFail: LogLevel.Debug);

		var results = new Dictionary<int, TValue>();

		if (range?.Filter?.ExcludesAllRecords == true)
			return results;

		var safeRange = range?.Clone(false) ?? new RecordRange();
		var rowCount = 0;
		// A MaxCount of 0 counts as no cap in the loop below, because the break needs max > 0.
		var max = range?.MaxCount ?? int.MaxValue;
		var field = source.FieldInfo[fieldName];

		Guard.IsNotNull(field, priorityIfFail: LogLevel.Debug);

		GetDb(transaction, out IDbConnection _, out IDbTransaction txn);

		using (var cmd = txn.CreateCommand())
		{
			var fields = ReadOnlyArray.AsReadOnlyArray(source.FieldInfo.PrimaryKeyField.Name, field.Name);
			cmd.CommandText = CreateSelectSql(fields, source.Location, safeRange);
			var start = DateTime.Now;
			var success = 0;
			try
			{
				using (var rdr = cmd.ExecuteReader())
				{
					while (rdr.Read())
					{
						var pKey = rdr.GetInt32(0);
						if (results.ContainsKey(pKey))
							Guard.ThrowUnexpected();

						object? objValue = null;
						// A value that cannot be wrapped as a DataValue or converted to TValue is
						// treated as unexpected rather than skipped.
						if (!DataValue.TryCreate(rdr[1], out var dataValue) || !dataValue.TryCreateInstanceAs(typeof(TValue), out objValue))
							Guard.ThrowUnexpected();

						results.Add(pKey, (TValue)objValue!);
						rowCount++;
						if (max > 0 && rowCount >= max)
							break;
					}
				}
				success = 1;
				return results;
			}
			finally
			{
				LogPerformance(cmd, start, success.Of(1));
			}
		}
	}

	/// <summary>
	/// Reads whole records for a range, skipping rows that yield no record or whose key is in
	/// _deleted. On cancellation it returns the records collected so far instead of throwing.
	/// </summary>
	public override IReadOnlyArray<IRecord> Select(ITransaction transaction, IRecordSource source, IRecordRange? range, IExecutionStatus? status)
	{
		var records = new List<IRecord>();

		var exeTimer = PerformanceTimer.StartNew(source.Location, 1000);
		try
		{
			// Breaks into the debugger when a non-null filter is invalid for the source, before
			// the guard below reports it.
			if (range != null && !range.Filter?.IsValidForSource(source) == true)
				Guard.Break();
			Guard.IsTrue(range?.Filter?.IsValidForSource(source) != false, priorityIfFail: LogLevel.Debug);

			if (range?.Filter?.ExcludesAllRecords == true)
				return ReadOnlyArray<IRecord>.Empty;

			var rowCount = 0;
			var totalRowCount = 0;
			var max = range?.MaxCount ?? int.MaxValue;
			GetDb(transaction, out IDbConnection _, out IDbTransaction txn);

			using (var cmd = txn.CreateCommand())
			{
				// For long-running ranges an extra count query supplies the total for progress
				// reporting; otherwise totalRowCount stays 0 and no percentage is set.
				if (range != null && range.IsLongRunning)
				{
					cmd.CommandText = CreateCountSql(source.Location, range);
					totalRowCount = Convert.ToInt32(cmd.ExecuteScalar());
				}

				cmd.CommandText = CreateSelectSql(source.FieldInfo.AllFieldNames, source.Location, range);
				var start = DateTime.Now;
				var success = 0;
				try
				{
					// Checked before the reader opens so a request that was already cancelled
					// costs no query.
					status.ThrowIfCancellationRequested();

					// The subclass hook ties the command to the token for the reader's lifetime,
					// so a cancelled token can act on a command that is still running.
					using (WatchForCancellation(cmd, status!.CancellationToken))
					{
						using (var rdr = cmd.ExecuteReader())
						{
							exeTimer.Mark("Connected to database");
							var rowTimer = PerformanceTimer.Create(false, exeTimer.Name + " (rows)", 1000);
							while (rdr.Read())
							{
								status.ThrowIfCancellationRequested();

								rowTimer.Start();
								try
								{
									var record = source.CreateRecord(rdr);
									if (record == null)
										continue;

									// Skipped rows do not count toward max, so with SQL LIMIT 10
									// and two hidden rows, 8 records come back.
									if (IsDeleted(record))
										continue;

									records.Add(record);
									rowCount++;
									// Example: totalRowCount 200 and 50 rows read reports 50 of
									// 200.
									if (totalRowCount > 0)
										status.SetPercentComplete(rowCount, totalRowCount);
									if (max > 0 && rowCount >= max)
										break;
								}
								finally
								{
									rowTimer.Stop();
								}
							}

							rowTimer.MarkAccumulated("Read complete.");
							success = 1;
						}
					}
					return ReadOnlyArray.AsReadOnlyArray(records);
				}
				catch (OperationCanceledException)
				{
					return ReadOnlyArray.AsReadOnlyArray(records);
				}
				catch (Exception)
				{
					throw;
				}
				finally
				{
					LogPerformance(cmd, start, success.Of(1));
				}
			}
		}
		finally
		{
			exeTimer.Stop();
		}
	}

	/// <summary>
	/// Lazy counterpart of Select: the local iterator defers validation, the query and the
	/// deleted-key filtering until the caller starts enumerating, and keeps the command and reader
	/// open until enumeration ends or is disposed.
	/// </summary>
	public override IAsyncEnumerable<IRecord> SelectAsync(ITransaction transaction, IRecordSource source, IRecordRange? range, IExecutionStatus? status)
	{
		async IAsyncEnumerable<IRecord> SelectAsync()
		{
			if (range != null && !range.Filter?.IsValidForSource(source) == true)
				Guard.Break();
			Guard.IsTrue(range?.Filter?.IsValidForSource(source) != false, priorityIfFail: LogLevel.Debug);

			if (range?.Filter?.ExcludesAllRecords == true)
				yield break;

			var rowCount = 0;
			var totalRowCount = 0;
			var max = range?.MaxCount ?? int.MaxValue;
			GetDb(transaction, out IDbConnection _, out IDbTransaction txn);

			using var cmd = txn.CreateCommand();
			if (range?.IsLongRunning == true)
			{
				cmd.CommandText = CreateCountSql(source.Location, range);
				totalRowCount = Convert.ToInt32(cmd.ExecuteScalar());
			}

			cmd.CommandText = CreateSelectSql(source.FieldInfo.AllFieldNames, source.Location, range);

			// Unlike Select, cancellation here throws to the consumer instead of ending the
			// sequence quietly.
			status.ThrowIfCancellationRequested();
			var start = DateTime.Now;
			using var rdr = cmd.ExecuteReader();
			while (rdr.Read())
			{
				status.ThrowIfCancellationRequested();

				var record = source.CreateRecord(rdr);
				if (record == null || IsDeleted(record))
					continue;

				rowCount++;
				yield return record;

				// Progress and the max check run only after the consumer asks for the next item,
				// so a consumer that stops early never sees the last update.
				if (totalRowCount > 0)
					status.SetPercentComplete(rowCount, totalRowCount);
				if (max > 0 && rowCount >= max)
					break;
			}

			// The reads are synchronous; this await only lets the method be an async iterator.
			await Task.CompletedTask;
		}

		return SelectAsync();
	}

	#endregion

	#region Update

	/// <summary>
	/// Writes every non-key field of each record by primary key with one parameterised UPDATE
	/// reused per record. Returns the input array unchanged, duplicates included.
	/// </summary>
	public override IReadOnlyArray<IRecord> Update(ITransaction transaction, IRecordSource source, IReadOnlyArray<IRecord> records, CancellationToken token)
	{
		// Distinct uses the records' equality, so a record listed twice is written once.
		var list = records.Distinct().ToList();
		if (list.Count == 0)
			return records;

		GetDb(transaction, out IDbConnection _, out IDbTransaction txn);
		using (var cmd = txn.CreateCommand())
		{
			// Assign parameters
			var fieldInfos = source.FieldInfo.NonPrimaryKeyFields;
			var setExpressions = fieldInfos.Select(f => "[" + f.Name + "]=@" + f.Name);
			var pkWhere = "[" + source.FieldInfo.PrimaryKeyField.Name + "]=@" + source.FieldInfo.PrimaryKeyField.Name;
			cmd.CommandText = $" UPDATE {source.Location} SET {setExpressions.Join(", ")} WHERE {pkWhere}";
			cmd.Prepare();

			// Parameters are added in field order with the primary key last; the index loop below
			// depends on that order.
			foreach (var f in fieldInfos)
				cmd.Parameters.Add(CreateParameter("@" + f.Name));
			cmd.Parameters.Add(CreateParameter("@" + source.FieldInfo.PrimaryKeyField.Name));

			var start = DateTime.Now;
			var success = 0;
			try
			{
				var dataObject = new DataObject();
				foreach (var record in list)
				{
					dataObject.Clear();
					record.CopyTo(dataObject);

					for (var n = 0; n < fieldInfos.Count; n++)
						SetParameterValue((IDbDataParameter)cmd.Parameters[n], dataObject.Get(fieldInfos[n].Name));
					SetParameterValue((IDbDataParameter)cmd.Parameters[fieldInfos.Count], dataObject.Get(source.FieldInfo.PrimaryKeyField.Name));

					cmd.ExecuteNonQuery();
					success++;
				}
			}
			finally
			{
				// success counts finished rows, so a failure on the third of five records logs 2
				// of 5.
				LogPerformance(cmd, start, success.Of(list.Count));
			}
		}
		return records;
	}

	#endregion

	#region Insert

	/// <summary>
	/// Inserts each distinct record with one parameterised INSERT of the non-key fields, then reads
	/// the new key back and stores it in record.PrimaryKey, so the caller's records carry their
	/// keys afterwards.
	/// </summary>
	public override IReadOnlyArray<IRecord> Insert(ITransaction transaction, IRecordSource source, IReadOnlyArray<IRecord> records, CancellationToken token)
	{
		var list = records.Distinct().ToList();
		if (list.Count == 0)
			return records;

		GetDb(transaction, out IDbConnection _, out IDbTransaction txn);
		using (var cmd = txn.CreateCommand())
		using (var selCmd = txn.CreateCommand())
		{
			// Runs on the same transaction as the insert, so it reads the key generated by the
			// insert just before it.
			selCmd.CommandText = $"SELECT {Expr.LastPrimaryKey()}";
			selCmd.Prepare();

			// Assign parameters
			var fieldInfos = source.FieldInfo.NonPrimaryKeyFields;
			cmd.CommandText = $"INSERT INTO {source.Location} (" +
				$"  {fieldInfos.Select(c => "[" + c.Name + "]").Join(", ")}" +
				$") VALUES (  {fieldInfos.Select(c => "@" + c.Name).Join(", ")})";
			cmd.Prepare();

			foreach (var f in fieldInfos)
				cmd.Parameters.Add(CreateParameter("@" + f.Name));

			// Do inserts
			var start = DateTime.Now;
			var success = 0;
			try
			{
				var dataObject = new DataObject();
				foreach (var record in list)
				{
					// Set values
					dataObject.Clear();
					record.CopyTo(dataObject);

					for (var n = 0; n < fieldInfos.Count; n++)
						SetParameterValue((IDbDataParameter)cmd.Parameters[n], dataObject.Get(fieldInfos[n].Name));

					// Execute and save primary key
					cmd.ExecuteNonQuery();
					// Must follow each ExecuteNonQuery directly; reading after a later insert
					// would give that insert's key.
					record.PrimaryKey = Convert.ToInt32(selCmd.ExecuteScalar());
					success++;
				}
				return records;
			}
			finally
			{
				LogPerformance(cmd, start, success.Of(list.Count));
			}
		}
	}

	#endregion

	#region Delete

	/// <summary>
	/// Marks the keys as deleted for this instance first, then deletes them either with one range
	/// expression or with IN batches.
	/// </summary>
	public override void Delete(ITransaction transaction, IRecordSource source, IReadOnlyArray<int> primaryKeys, CancellationToken token)
	{
		// An empty key list returns before any key is marked or any SQL runs.
		if (primaryKeys.Count == 0)
			return;

		GetDb(transaction, out IDbConnection _, out IDbTransaction txn);

		var t = source.RecordType;
		var deletedKeys = primaryKeys.SelectToReadOnly(k => RecordKey.Create(t, k));
		// Sorting after each addition keeps the list valid for BinarySearch in IsDeleted and
		// RemoveDeleted.
		using (TimedLocker.Lock(SyncLock, false))
		{
			_deleted.AddRange(deletedKeys);
			_deleted.Sort();
		}

		// A transaction that ends without a commit rolls the delete back, so the rows are back.
		if (transaction is Transaction tx)
			tx.Ended += () => { if (!tx.IsAnyCommitted) RemoveDeleted(deletedKeys); };

		using (var cmd = txn.CreateCommand())
		{
			// Convert keys to ranges and delete accordingly
			var filter = new PrimaryKeyInFilter(primaryKeys);
			var ranges = primaryKeys.ToRanges();
			// The range form is chosen for more than 25 keys that collapse to at most half as many
			// ranges. Example: keys 1 to 100 form one range, and 1 is at most 50, so a single
			// range statement runs; 30 scattered keys forming 30 ranges exceed 15 and go to the IN
			// batches.
			if (primaryKeys.Count > 25 && ranges.Count <= primaryKeys.Count / 2)
			{
				// Use (primary_key >= x AND primary_key <= y) expressions because it's much faster
				cmd.CommandText = $"DELETE FROM {source.Location} WHERE {filter.ToDataExpression(Expr)}";
				var start = DateTime.Now;
				var success = 0;
				try
				{
					cmd.ExecuteNonQuery();
					success = 1;
					return;
				}
				catch
				{
					// The key marks are taken back before rethrowing so later reads stop hiding
					// rows that still exist.
					RemoveDeleted(deletedKeys);
					throw;
				}
				finally
				{
					LogPerformance(cmd, start, success.Of(1));
				}
			}

			// Use IN for optimal performance on primary keys
			var batchSize = 1000;
			// Example: 2500 keys in batches of 1000 gives 3 batches, the denominator for the
			// performance log.
			var batchCount = (int)Math.Ceiling((float)primaryKeys.Count / (float)batchSize);
			var start2 = DateTime.Now;
			var success2 = 0;
			try
			{
				foreach (var batch in primaryKeys.Batch(batchSize))
				{
					var pKeys = string.Join(",", batch);
					cmd.CommandText = $"DELETE FROM {source.Location} WHERE [{source.FieldInfo.PrimaryKeyField.Name}] IN ({pKeys})";
					cmd.ExecuteNonQuery();
					success2++;
				}
				return;
			}
			catch
			{
				RemoveDeleted(deletedKeys);
				throw;
			}
			finally
			{
				LogPerformance(cmd, start2, success2.Of(batchCount));
			}
		}
	}

	/// <summary>
	/// Each key removes at most one matching entry, so a key added by two Delete calls stays hidden
	/// until both are taken back.
	/// </summary>
	private void RemoveDeleted(IEnumerable<RecordKey> keys)
	{
		using (TimedLocker.Lock(SyncLock, false))
		{
			foreach (var key in keys)
			{
				var index = _deleted.BinarySearch(key);
				if (index >= 0)
					_deleted.RemoveAt(index);
			}
		}
	}

	/// <summary>
	/// Deletes by filter and returns the affected row count reported by ExecuteNonQuery. These rows
	/// are not added to _deleted.
	/// </summary>
	public virtual int DeleteWhere(ITransaction transaction, IRecordSource source, IRecordFilter? filter, CancellationToken token = default)
	{
		Guard.IsNotNull(filter, priorityIfFail: LogLevel.Debug);
		if (filter.ExcludesAllRecords)
			return 0;

		GetDb(transaction, out IDbConnection _, out IDbTransaction txn);
		using (var cmd = txn.CreateCommand())
		{
			cmd.CommandText = "DELETE FROM " + source.Location + " WHERE " + filter.ToDataExpression(Expr);
			var start = DateTime.Now;
			var success = 0;
			try
			{
				var value = cmd.ExecuteNonQuery();
				success = 1;
				return value;
			}
			finally
			{
				LogPerformance(cmd, start, success.Of(1));
			}
		}
	}

	#endregion

	#region Columns

	/// <summary>
	/// The column methods open their own connection through Connect instead of using a caller's
	/// transaction.
	/// </summary>
	public override void AddTextColumn(IRecordSource source, string columnName, int? length, CancellationToken token)
	{
		using (var cnn = Connect(DatabaseAccess.Unspecified))
		using (var cmd = cnn.CreateCommand())
		{
			// A length of 50 gives TEXT(50); no length gives plain TEXT.
			var size = length.HasValue ? $"TEXT({length})" : "TEXT";
			cmd.CommandText = $"ALTER TABLE {source.Location} ADD COLUMN {columnName} {size}";
			cmd.ExecuteNonQuery();
		}
	}

	public override void AddIntegerColumn(IRecordSource source, string columnName, bool nullable, int? defaultValue, CancellationToken token)
	{
		using (var cnn = Connect(DatabaseAccess.Unspecified))
		using (var cmd = cnn.CreateCommand())
		{
			var text = "";
			if (!nullable)
				text += " NOT NULL";
			// A non-nullable column always gets a default so existing rows can take a value.
			// Examples: nullable false with no default gives NOT NULL DEFAULT(0); nullable true
			// with 5 gives DEFAULT(5); nullable true with no default adds nothing.
			if (defaultValue != null || !nullable)
				text += $" DEFAULT({defaultValue ?? 0})";
			cmd.CommandText = $"ALTER TABLE {source.Location} ADD COLUMN {columnName} INTEGER {text}";
			cmd.ExecuteNonQuery();
		}
	}

	public override void AddDateTimeColumn(IRecordSource source, string columnName, CancellationToken token)
	{
		using (var cnn = Connect(DatabaseAccess.Unspecified))
		using (var cmd = cnn.CreateCommand())
		{
			cmd.CommandText = $"ALTER TABLE {source.Location} ADD COLUMN {columnName} DATETIME DEFAULT NULL";
			cmd.ExecuteNonQuery();
		}
	}

	#endregion

	#region Transactions

	/// <summary>
	/// Unspecified access counts as a global write transaction with WriteIsolationLevel; any other
	/// access uses ReadIsolationLevel.
	/// </summary>
	public override ITransaction BeginTransaction(DatabaseAccess access = DatabaseAccess.Unspecified, bool disallowRetries = false, int? userId = null, int? transactionId = null)
	{
		// With disallowRetries a zero TimeSpan is passed to Connect in place of null.
		var cnn = Connect(access, disallowRetries ? TimeSpan.Zero : null);
		var isolation = access == DatabaseAccess.Unspecified ? WriteIsolationLevel : ReadIsolationLevel;
		var isGlobal = access == DatabaseAccess.Unspecified;
		IDbTransaction txn;
		try { txn = BeginDbTransaction(cnn, access, isolation); }
		catch { cnn.Dispose(); throw; }
		return new Transaction(this, txn, userId ?? 0, isGlobal, disallowRetries, transactionId);
	}

	/// <summary>
	/// Deferred mode falls back to the first overload. Otherwise a global transaction begins at
	/// once inside the work gate, while a non-global one starts with no IDbTransaction and is
	/// handed delegates that begin a ReadOnly work transaction and enter the gate later.
	/// </summary>
	public override ITransaction BeginTransaction(DatabaseAccess access, TransactionWorkMode workMode, bool disallowRetries = false, int? userId = null, int? transactionId = null)
	{
		if (workMode == TransactionWorkMode.Deferred)
			return BeginTransaction(access, disallowRetries, userId, transactionId);

		var isGlobal = access == DatabaseAccess.Unspecified;
		var cnn = Connect(access, null);
		IDbTransaction? txn = null;
		try
		{
			if (isGlobal)
			{
				using (EnterWorkGate(disallowRetries))
					txn = BeginWorkTransaction(cnn, access);
			}
		}
		catch { cnn.Dispose(); throw; }
		return new Transaction(this, cnn, txn, conn => BeginWorkTransaction(conn, DatabaseAccess.ReadOnly), () => EnterWorkGate(disallowRetries), userId ?? 0, isGlobal, disallowRetries, transactionId);
	}

	/// <summary>
	/// Returning null is valid because using accepts a null resource.
	/// </summary>
	protected virtual IDisposable? EnterWorkGate(bool disallowRetries) => null;

	protected virtual IDbTransaction BeginWorkTransaction(IDbConnection connection, DatabaseAccess access)
		=> BeginDbTransaction(connection, access, access == DatabaseAccess.Unspecified ? WriteIsolationLevel : ReadIsolationLevel);

	protected virtual IDbTransaction BeginDbTransaction(IDbConnection connection, DatabaseAccess access, IsolationLevel isolationLevel)
		=> connection.BeginTransaction(isolationLevel);

	/// <summary>
	/// OnCommit runs only after a successful Commit, so a failed commit does not count as
	/// committed.
	/// </summary>
	public override void CommitTransaction(ITransaction transaction)
	{
		GetDb(transaction, out _, out IDbTransaction txn);
		txn.Commit();
		if (transaction is Transaction t)
			t.OnCommit();
	}

	#endregion

	#endregion

	#region Tracing

	/// <summary>
	/// Example: 0.4 s gives "&lt;1s", 3 s gives "1-5s (!)", and 12.3 s gives "12s (!!!)".
	/// </summary>
	static string GetPerformanceDescription(DateTime start, out TimeSpan elapsed)
	{
		elapsed = DateTime.Now - start;
		if (elapsed.TotalSeconds < 1)
			return "<1s";

		if (elapsed.TotalSeconds < 5) // 5s warning on slowness
			return "1-5s (!)";

		return $"{elapsed.TotalSeconds:N0}s (!!!)";
	}

	protected static void LogPerformance(IDbCommand cmd, DateTime start, FractionI success)
	{
		var desc = GetPerformanceDescription(start, out TimeSpan elapsed);
		// Only operations longer than 5 seconds are logged; exactly 5 seconds is not.
		if (elapsed.TotalSeconds > 5)
			Log.Info($"Slow database operation ({elapsed.TotalSeconds:N1} sec): {cmd.CommandText} ({success})");
	}

	#endregion

	#region Protected

	/// <summary>
	/// A blank name leaves the provider's default name, and an empty value leaves the value unset.
	/// </summary>
	protected virtual IDbDataParameter CreateParameter(string name, DataValue value = default)
	{
		var parameter = CreateParameter();
		if (!string.IsNullOrWhiteSpace(name))
			parameter.ParameterName = name;
		if (!value.IsEmpty)
			SetParameterValue(parameter, value);
		return parameter;
	}

	protected abstract IDisposable WatchForCancellation(IDbCommand cmd, CancellationToken token);
	protected abstract IDbDataParameter CreateParameter();

	/// <summary>
	/// Accepts only this class's Transaction type with both a connection and a transaction, created
	/// by this same database instance; anything else throws InvalidOperationException.
	/// </summary>
	protected void GetDb(ITransaction transaction, out IDbConnection conn, out IDbTransaction txn)
	{
		var t = (transaction as Transaction)?.DbTransaction;
		var c = (transaction as Transaction)?.DbConnection;
		if (t == null || c == null)
			throw new InvalidOperationException("Invalid transaction.");

		conn = c;
		txn = t;

		if (!ReferenceEquals(transaction.Source, this))
			throw new InvalidOperationException("Mismatched transaction source");
	}

	/// <summary>
	/// Records with an empty key are never treated as deleted.
	/// </summary>
	protected bool IsDeleted(IRecord record)
	{
		using (TimedLocker.Lock(SyncLock, false))
		{
			var key = record.RecordKey;
			if (!key.IsEmpty)
				return _deleted.BinarySearch(key) >= 0;
		}
		return false;
	}

	#endregion

	#region Parameter Handling

	/// <summary>
	/// Empty values and types that fail their typed read become DBNull. Numbers are passed as
	/// double, so an integer 7 is sent as 7.0.
	/// </summary>
	protected virtual void SetParameterValue(IDbDataParameter parameter, DataValue value)
	{
		if (value.IsEmpty)
		{
			parameter.Value = DBNull.Value;
			return;
		}

		switch (value.Type)
		{
			case DataValueType.String when value.TryGetString(out var str):
				parameter.Value = str;
				return;

			case DataValueType.Boolean when value.TryGetBoolean(out var boolVal):
				parameter.Value = boolVal;
				return;

			case DataValueType.Number when value.TryGetDouble(out var number):
				parameter.Value = number;
				return;

			// Objects and arrays leave the switch and are stored as serialized text below.
			case DataValueType.Object when value.TryGetObject(out _):
			case DataValueType.Array when value.TryGetArray(out _):
				break;

			default:
				parameter.Value = DBNull.Value;
				return;
		}

		// Non-scalars need to be serialized for SQLite.
		var text = DataContext.DataSerializer.Serialize(value);
		parameter.Value = text;
	}

	#endregion

	#region SQL Generation

	/// <summary>
	/// Clauses come in the fixed order WHERE, GROUP BY, ORDER BY, LIMIT, OFFSET. Example: fields
	/// a,b, a filter, MaxCount 10 and Skip 20 give "SELECT a,b FROM t WHERE ... LIMIT 10 OFFSET
	/// 20"; empty clauses leave only extra spaces.
	/// </summary>
	protected virtual string CreateSelectSql(IReadOnlyArray<string> fields, string tableName, IRecordRange? range, string? groupByField = null)
	{
		// Callers are expected to short-circuit filters that exclude everything before building
		// SQL.
		Guard.IsFalse(range?.Filter?.ExcludesAllRecords == true, priorityIfFail: LogLevel.Debug);

		var fieldsList = string.Join(",", fields);
		var where = range?.HasFilter == true ? "WHERE " + range.Filter!.ToDataExpression(Expr) : string.Empty;
		var groupBy = groupByField != null ? "GROUP BY " + groupByField : string.Empty;
		var order = range?.HasOrder == true ? "ORDER BY " + range.Order!.ToDataExpression(Expr) : string.Empty;
		var limit = range?.HasMaxCount == true ? $"LIMIT {range.MaxCount}" : string.Empty;
		var offset = range?.Skip > 0 ? $"OFFSET {range.Skip}" : string.Empty;
		return $"SELECT {fieldsList} FROM {tableName} {where} {groupBy} {order} {limit} {offset}";
	}

	/// <summary>
	/// Builds a count(*) query with the range's filter, limit and offset, but never its order.
	/// </summary>
	protected virtual string CreateCountSql(string tableName, IRecordRange? range = null)
	{
		var where = range?.HasFilter == true ? "WHERE " + range!.Filter!.ToDataExpression(Expr) : string.Empty;
		var limit = range?.HasMaxCount == true ? $"LIMIT {range.MaxCount}" : string.Empty;
		var offset = range?.Skip > 0 ? $"OFFSET {range.Skip}" : string.Empty;
		return $"SELECT count(*) FROM {tableName} {where} {limit} {offset}";
	}

	#endregion
}
