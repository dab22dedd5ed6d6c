/*
 * Runs inserts, updates and deletes against the current transaction, batching records by their
 * record source. Each public mutation first takes a hold on the case context; if it cannot, it
 * does nothing or returns an empty array. Database work goes through Run. AppendChanges then
 * writes compressed key ranges to the changes source, and RecordNotifier collects the inserted,
 * updated and deleted records. CommitChanges logs the collected inserts and updates, commits the
 * transaction on its source, and then either fires the notifications or hands them back to the
 * caller.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using OblaRo.Collections;
using OblaRo.Models;
using OblaRo.Extensions;
using OblaRo.Logging;
using OblaRo.Services;
using OblaRo.Threading;

namespace OblaRo.Data
{
	internal class RepositoryReadWriteContext : RepositoryReadContextBase, IRepositoryReadWriteContext
	{
	    public RepositoryReadWriteContext(CaseScopedOperation operation, TransactionQueue transactionQueue, Repository owner)
		    : base(DatabaseAccess.Unspecified, operation, transactionQueue, owner) { }

		/// <summary>
		/// Narrows the base operation back to the CaseScopedOperation passed to the constructor,
		/// which CreateToken needs.
		/// </summary>
		protected CaseScopedOperation Operation => (CaseScopedOperation)base.Operation;

	    public async Task<PendingRepositoryNotifications> CommitChanges(bool suppressNotifications)
	    {
		    var txn = Transaction;
		    // With no transaction, or a transaction with no source, there is nothing to commit or
		    // notify.
		    if (txn?.Source is not {} source)
			    return PendingRepositoryNotifications.Empty;
			if (!CaseContext.TryHold(out var caseContext))
				return PendingRepositoryNotifications.Empty;

		    using (caseContext)
		    {
				// Activity logging runs in the same Run call as the commit, before it, so the log
				// rows are written with txn.
				await Run(_ =>
				{
					LogActivity(txn, caseContext);
					source.CommitTransaction(txn);

				}).ConfigureAwait(false);

				// The notifier is wrapped rather than fired, so the caller chooses when
				// subscribers hear about the changes.
				if (suppressNotifications)
					return new PendingRepositoryNotifications(RecordNotifier);

				// Notify is not awaited, so the commit returns at once; any fault is routed to the
				// System log aspect.
				RecordNotifier.Notify().HandleFaulted(LogAspect.System);
				return PendingRepositoryNotifications.Empty;
		    }
	    }

	    public Task CommitChanges()
	    {
		    return CommitChanges(false);
	    }

		public async Task UpdateChildCounts(IReadOnlyArray<DatabaseId> ids, CancellationToken token = default(CancellationToken))
		{
			if (ids.Count == 0)
				return;
			if (!CaseContext.TryHold(out var caseContext))
				return;

			using (caseContext)
			{
				// Empty ids are dropped, and the rest are grouped so each source gets one database
				// call.
				foreach (var entry in ids.Where(i => !i.IsEmpty).GroupBy(i => GetSource(i.RecordType)))
				{
					var source = entry.Key;
					var keys = entry.Select(i => i.PrimaryKey).ToReadOnly();
					// The database returns only the keys it actually changed, and those keys drive
					// the reselect below.
					var updatedKeys = await Run(_ => Database.UpdateChildCounts(Transaction!, source, keys, token), token)
						.ConfigureAwait(false);

					var filter = new PrimaryKeyInFilter(updatedKeys);
					// The records are reselected so the change log and notifier see the freshly
					// stored counts.
					var updated = await Select(source, new RecordRange(filter)).ConfigureAwait(false);

					await AppendChanges(source, updated.ToDatabaseIds(), RecordSourceOperation.Update).ConfigureAwait(false);
					RecordNotifier.AddUpdates(source, updated);
				}
			}
		}

		public async Task<IReadOnlyArray<IRecord>> Insert(IReadOnlyList<IRecord> records)
		{
			if (!CaseContext.TryHold(out var caseContext))
				return ReadOnlyArray<IRecord>.Empty;

			using (caseContext)
			{
				foreach (var entry in records.GroupBy(GetSource))
				{
					await InsertInternal(entry.Key, entry.ToReadOnly()).ConfigureAwait(false);
				}

				// Returns the input records, which InsertInternal has stamped in place.
				return records.ToReadOnly();
			}
		}

		public async Task<IReadOnlyArray<IRecord>> Update(IReadOnlyList<IRecord> records)
		{
			if (!CaseContext.TryHold(out var caseContext))
				return ReadOnlyArray<IRecord>.Empty;

			using (caseContext)
			{
				foreach (var entry in records.GroupBy(GetSource))
				{
					await UpdateInternal(entry.Key, entry.ToReadOnly()).ConfigureAwait(false);
				}

				return records.ToReadOnly();
			}
		}
		public async Task<IReadOnlyArray<IRecord>> Save(IReadOnlyList<IRecord> records)
		{
			if (!CaseContext.TryHold(out var caseContext))
				return ReadOnlyArray<IRecord>.Empty;

			using (caseContext)
			{
				// The lists are created lazily and sized for the whole input; a null list means
				// that kind of save is skipped.
				List<IRecord>? inserts = null!;
				List<IRecord>? updates = null!;

				foreach (var record in records)
				{
					if (record.IsPhantom)
					{
						(inserts ??= new List<IRecord>(records.Count)).Add(record);
					}
					else
					{
						(updates ??= new List<IRecord>(records.Count)).Add(record);
					}
				}
				// Inserts run before updates, and each call takes its own nested hold on the case
				// context.
				if (inserts != null)
					await Insert(inserts.AsReadOnlyArray()).ConfigureAwait(false);
				if (updates != null)
					await Update(updates.AsReadOnlyArray()).ConfigureAwait(false);

				return records.ToReadOnly();
			}
		}

		public async Task Delete(IReadOnlyList<IRecord> records)
		{
			if (records.Count == 0)
				return;
			if (!CaseContext.TryHold(out var caseContext))
				return;

			using (caseContext)
			{
				// Phantom records have no stored row, so they are dropped before deleting by key.
				records = records.Where(r => !r.IsPhantom).ToReadOnly();
				var keys = records.SelectToReadOnly(r => r.DatabaseId);
				await Delete(keys).ConfigureAwait(false);
			}
		}

		public async Task Delete(IReadOnlyList<DatabaseId> keys)
		{
			if (keys.Count == 0)
				return;
			if (!CaseContext.TryHold(out var caseContext))
				return;

			using (caseContext)
			{
				// Types are deleted in a fixed order: Notebook types, scene types, L1 to L4 media,
				// then all remaining types. L2 media excludes scene types, so those are handled in
				// the scene step.
				var byType = keys.Where(k => !k.IsEmpty).GroupBy(k => k.RecordType).ToReadOnlyDictionary();

				var viewTypes = byType.Keys.Where(k => typeof(Notebook).IsAssignableFrom(k)).ToReadOnly();
				var sceneTypes = byType.Keys.Where(k => typeof(ISceneRecord).IsAssignableFrom(k)).ToReadOnly();
				var l1MediaTypes = byType.Keys.Where(k => typeof(IL1Media).IsAssignableFrom(k)).ToReadOnly();
				var l2MediaTypes = byType.Keys.Where(k => typeof(IL2Media).IsAssignableFrom(k)).Except(sceneTypes).ToReadOnly();
				var l3MediaTypes = byType.Keys.Where(k => typeof(IL3Media).IsAssignableFrom(k)).ToReadOnly();
				var l4MediaTypes = byType.Keys.Where(k => typeof(IL4Media).IsAssignableFrom(k)).ToReadOnly();
				var otherTypes = byType.Keys.Except(viewTypes.Concat(sceneTypes).Concat(l1MediaTypes).Concat(l2MediaTypes).Concat(l3MediaTypes).Concat(l4MediaTypes)).ToReadOnly();
				foreach (var type in viewTypes.Concat(sceneTypes).Concat(l1MediaTypes).Concat(l2MediaTypes).Concat(l3MediaTypes).Concat(l4MediaTypes).Concat(otherTypes))
				{
					var recordKeys = byType[type];
					var source = GetSource(type);

					await DeleteInternal(source, recordKeys).ConfigureAwait(false);
				}
			}
		}

		protected async Task<IReadOnlyArray<IRecord>> InsertInternal(IRecordSource source, IReadOnlyArray<IRecord> records)
		{
			if (records.Count == 0)
				return records;

			// Case records get creator and creation time. The guard checks that every record is
			// still phantom, reporting a failure at warning priority.
			foreach (var record in records.OfType<ICaseRecord>())
			{
				record.CreatedBy = User.AutoId;
				record.CreatedOn = DateTime.UtcNow;
				Guard.IsTrue(record.IsPhantom, "isPhantom", priorityIfFail: LogLevel.Warning);
			}

			await Run(_ =>
			{
				// For child sources, zero BarcodeId and DisplayOrder values are filled from the
				// stored maximum per parent. This happens inside Run, so the lookup uses the same
				// transaction just before the insert.
				if(source is IChildSource child)
				{
					var mediaRecords = records.Where(r => r is IChildMediaRecord { BarcodeId: 0 }).Cast<IChildMediaRecord>().ToReadOnly();
					EnsureSequential(nameof(IChildMediaRecord.BarcodeId), (r, v) => r.BarcodeId = v, child, mediaRecords);
					var childRecords = records.Where(r => r is IChildRecord {DisplayOrder: 0}).Cast<IChildRecord>().ToReadOnly();
					EnsureSequential(nameof(IChildRecord.DisplayOrder), (r, v) => r.DisplayOrder = v, child, childRecords);
				}

				Database.Insert(Transaction!, source, records, _.CancellationToken);

			}).ConfigureAwait(false);

			await AppendChanges(source, records.ToDatabaseIds(), RecordSourceOperation.Insert).ConfigureAwait(false);
			RecordNotifier.AddInserts(source, records);
			return records;
		}

		protected async Task<IReadOnlyArray<IRecord>> UpdateInternal(IRecordSource source, IReadOnlyArray<IRecord> records)
		{
			if (records.Count == 0)
				return records;

			foreach (var record in records.OfType<ICaseRecord>())
			{
				record.ModifiedBy = User.AutoId;
				record.ModifiedOn = DateTime.UtcNow;
			}

			await Run(_ =>
			{
				return Database.Update(Transaction!, source, records, _.CancellationToken);
			}).ConfigureAwait(false);

			await AppendChanges(source, records.ToDatabaseIds(), RecordSourceOperation.Update).ConfigureAwait(false);
			RecordNotifier.AddUpdates(source, records);
			return records;
		}

		protected async Task DeleteInternal(IRecordSource source, IReadOnlyArray<DatabaseId> keys)
		{
			if (keys.Count == 0)
				return;

			// The database only needs bare primary keys, but the change log and notifier below
			// need the full ids with their parents.
			var ids = keys.SelectToReadOnly(r => r.PrimaryKey);
			await Run(_ =>
			{
				Database.Delete(Transaction!, source, ids, _.CancellationToken);
			}).ConfigureAwait(false);

			await AppendChanges(source, keys, RecordSourceOperation.Delete).ConfigureAwait(false);

			// Maps each parent record key to its deleted child keys; parentIds holds the distinct
			// non-empty parents for the notifier.
			var byParent = keys.GroupBy(k => k.Parent.RecordKey, k => k.RecordKey).ToReadOnlyDictionary();
			var parentIds = keys.Select(k => k.Parent).Where(i => !i.IsEmpty).Distinct().ToReadOnly();
			RecordNotifier.AddDeletes(source, byParent, parentIds);
		}

		private void EnsureSequential<TRecord>(string fieldName, Action<TRecord, int> setter, IChildSource source, IReadOnlyArray<TRecord> records) where TRecord : IChildRecord
		{
			if (records.Count == 0)
				return;

			// Records are numbered per parent in input order. For example, if parent 7 has a
			// stored maximum of 4, three new records get 5, 6 and 7; a parent with no stored rows
			// starts at 1.
			var byParent = records.GroupBy(r => r.ParentPrimaryKey);
			var parentKeys = byParent.Select(g => g.Key).ToArray();

			var sequences = Database.SelectMaxByParentKey(Transaction!, source, fieldName, parentKeys);
			foreach (var group in byParent)
			{
				var parentKey = group.Key;
				var sequence = 1;
				if (sequences.TryGetValue(parentKey, out var up))
					sequence = up + 1;

				foreach (var record in group)
				{
					setter(record, sequence);
					sequence++;
				}
			}
		}

	    private async Task AppendChanges(IRecordSource source, IReadOnlyArray<DatabaseId> ids, RecordSourceOperation operation)
	    {
		    // Nothing is written when the source does not track changes or its Location does not
		    // parse as a RecordSourceLocation.
		    if (ids.Count == 0 || !source.TrackChanges)
			    return;
		    if (!Enum.TryParse<RecordSourceLocation>(source.Location, out var locationType))
			    return;

		    var records = new List<RecordSourceChange>();

		    // After sorting, keys that are consecutive and share a parent collapse into one
		    // BeginId to EndId row. For example, keys 3, 4, 5 and 9 under one parent give rows 3
		    // to 5 and 9 to 9.
		    ids = ids.OrderBy(r => r.PrimaryKey).ToReadOnly();
		    var current = new RecordSourceChange(DataContext)
		    {
			    BeginId = ids[0].PrimaryKey,
			    ParentId = ids[0].Parent.PrimaryKey,
		    };

		    for(var i = 0; i < ids.Count; i++)
		    {
				var id = ids[i];
				var last = i == ids.Count - 1;
				var next = !last ? ids[i + 1] : DatabaseId.Empty;

				var nextId = next.PrimaryKey;
				var nextParentId = next.Parent.PrimaryKey;
				// A range is closed at the last id, when the parent changes, or, on the next line,
				// when the next key is not exactly one higher.
				var shouldSplit = last || nextParentId != current.ParentId;
				var shouldFinish = last || id.PrimaryKey != nextId - 1;
				if (last || shouldSplit || shouldFinish)
				{
					current.ChangedBy = User.AutoId;
					current.ChangedOn = DateTime.UtcNow;
					current.EndId = id.PrimaryKey;
					current.Operation = operation;
					current.Source = locationType;

					records.Add(current);

					// After the last id no new range is opened, so every row added to records has
					// its EndId set.
					if (!last)
					{
						current = new RecordSourceChange(DataContext)
						{
							BeginId = nextId,
							ParentId = nextParentId
						};
					}
				}

		    }

		    var changeRecords = records.AsReadOnlyArray();
			await Run(_ =>
			{
				return Database.Insert(Transaction!, Sources.Changes, changeRecords, _.CancellationToken);
			}).ConfigureAwait(false);
	    }

	    /// <summary>
	    /// Only inserts and updates are logged, each gated by the case settings' activity log
	    /// aspects; deletes are not logged here.
	    /// </summary>
	    private void LogActivity(ITransaction txn, ICaseContext caseContext)
	    {
		    var aspects = caseContext.CaseProperties.Settings.ActivityLogAspects;
			var shouldLogInserts = aspects.Contains(LogAspect.RecordInsert);
		    var shouldLogUpdates = aspects.Contains(LogAspect.RecordUpdate);
		    if (shouldLogInserts && RecordNotifier.TryGetInserts(out var inserts))
			    caseContext.ActivityLogger.LogRecordChange(inserts, RecordSourceOperation.Insert, Database, txn);
		    if (shouldLogUpdates && RecordNotifier.TryGetUpdates(out var updates))
			    caseContext.ActivityLogger.LogRecordChange(updates, RecordSourceOperation.Update, Database, txn);
	    }

		/// <summary>
		/// Unlike the public methods, which return quietly, this throws when the case cannot be
		/// held. The hold is released once the token has been created.
		/// </summary>
		protected override ExecutionToken CreateToken()
	    {
		    if (!CaseContext.TryHold(out var caseContext))
			    throw new CaseNotAvailableException();

		    using var _ = caseContext;
		    return Operation.CreateToken(caseContext);
		}
	}
}
