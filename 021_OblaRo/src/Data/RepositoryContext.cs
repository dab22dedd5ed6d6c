/*
 * Opens a database transaction for a repository in a fixed order. The caller holds the case
 * context, takes a new transaction id, and queues work that first takes a lock file and then
 * begins the database transaction. EndTransaction undoes these steps: it dequeues the id, disposes
 * the transaction and releases the lock. The lock state moves from None to Acquiring to Acquired
 * under SyncLock, and the guards allow only one lock per context. The Run overloads wrap work in
 * an execution token, enter the transaction's work scope when it has one, and await the queued
 * item.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using OblaRo.Extensions;
using OblaRo.Messaging;
using OblaRo.Services;
using OblaRo.Threading;

namespace OblaRo.Data;

// used any time a repository is opened,
// starts the pattern of starting a transaction.
internal abstract class RepositoryContext : Repository.RepositoryContextInternal
{
	protected RecordChangeNotifier RecordNotifier { get; }
	protected string LockFilePath => System.IO.Path.ChangeExtension(
		Database.Path, ".lock");
	protected WorkOperationBase Operation { get; }
	protected TransactionQueue TransactionQueue { get; }
	protected readonly object SyncLock = new object();

	/// <summary>
	/// True only when Access is Unspecified; AcquireLock uses it to choose a WriteExclusive or a
	/// ReadShared lock.
	/// </summary>
	public bool IsWriteable => Access == DatabaseAccess.Unspecified;
	public DatabaseAccess Access { get; }
	public ITransaction Transaction
	{
		// Throws before a transaction begins and after EndTransaction, so internal null checks
		// read _transaction instead.
		get => _transaction ?? throw new InvalidOperationException();
		protected set => _transaction = value;
	}
	public RepositoryContext(DatabaseAccess access, WorkOperationBase operation, TransactionQueue transactions, Repository owner)
		: base(owner)
	{
		RecordNotifier = new RecordChangeNotifier(owner.DataMessenger, owner.AppMessenger);
		Access = access;
		TransactionQueue = transactions;
		Operation = operation;
		// Six hex characters from a fresh GUID; only ToString reads them, to tag this context.
		_id = Guid.NewGuid().ToString("N").Substring(3, 6);
	}

	/// <summary>
	/// Doubled braces emit literal braces; with no transaction the id part shows 0.
	/// </summary>
	public override string ToString() => $"{{{Access} {_id}/{_transaction?.Id ?? default}}}";

	public Task BeginTransaction(bool disallowRetries = false,
		CancellationToken cancellationToken = default) =>
		BeginTransaction(disallowRetries ? RepositoryOpenOptions.DisallowRetries : default,
			cancellationToken);

	public async Task BeginTransaction(RepositoryOpenOptions options,
		CancellationToken cancellationToken = default)
	{
		// The hold lasts only while the begin runs; failing to get it throws
		// CaseNotAvailableException.
		if (!CaseContext.TryHold(out var contextHold))
			throw new CaseNotAvailableException();

		using (contextHold)
		{
			int id = OblaRo.Data.Transaction.NextId;

			try
			{
				// Transaction is still unset here, so this uses the Run overload with an explicit
				// id, since Transaction.Id would throw.
				await Run(t => BeginTransactionInternal(id, options, t), id,
						token: cancellationToken)
					.ConfigureAwait(false);
			}
			catch
			{
				// Any failure, cancellation included, removes the id so it is not left pending in
				// the queue.
				TransactionQueue.Dequeue(id);
				throw;
			}
		}
	}

	public void EndTransaction()
	{
		var txn = _transaction;
		if (txn is null) return;

		try
		{
			// The field is cleared first, so the context drops the transaction even if Dequeue
			// throws; the finally blocks still dispose it and release the lock.
			_transaction = null;
			TransactionQueue.Dequeue(txn.Id);
		}
		finally
		{
			try
			{
				txn.Dispose();
			}
			finally
			{
				ReleaseLock();
			}
		}
	}

	protected ITransaction BeginTransactionInternal(int id,
		RepositoryOpenOptions options, IExecutionStatus status)
	{
		ITransaction? result = null;
		bool didLock = false;
		// DisallowRetries makes a single zero-timeout lock attempt; otherwise the retry ladder is
		// walked.
		bool disallowRetries = options.HasFlag(RepositoryOpenOptions.DisallowRetries);
		// acquire a lock
		try
		{
			status.ThrowIfCancellationRequested();
			if (disallowRetries)
				AcquireLock(TimeSpan.Zero, TimeSpan.Zero, status.CancellationToken);
			else
				AcquireDatabaseLockWithRetries(status.CancellationToken);

			// Tells the catch blocks whether a lock must be released; a failure before this point
			// leaves nothing to undo.
			didLock = true;
			int authorId = User.AutoId;

			result = Database.BeginTransaction(Access,
				TransactionWorkMode.PerWork, disallowRetries, authorId, id);
			Transaction = result;
			return result;
		}
		catch (DatabaseBusyException e)
		{
			// make best effort to notify waiters at the outermost layer; and
			// still consider this a busy error.
			ReleaseLockAfterFailedBegin(result, didLock);
			// Speculative opens skip the busy broadcast but still throw.
			if (!options.HasFlag(RepositoryOpenOptions.Speculative))
				AppMessenger.Send(new CaseDatabaseBusyMessage());
			// Rethrown carrying the disallowRetries flag; the original inner exception is kept, or
			// e itself becomes the inner one.
			throw new DatabaseBusyException(e.Message, e.InnerException ?? e,
				disallowRetries, e.ErrorCode);
		}
		catch
		{
			ReleaseLockAfterFailedBegin(result, didLock);
			throw;
		}
	}

	private void ReleaseLockAfterFailedBegin(ITransaction? txn, bool didLock)
	{
		if (!didLock) return;
		txn?.Dispose();
		ReleaseLock();
	}

	protected void AcquireDatabaseLockWithRetries(CancellationToken token)
	{
		// Each rung gives a wait window and a poll interval; the first rung that gets the lock
		// breaks the loop.
		var ladder = IO.CaseDatabaseLock.RetryLadder;
		TimeSpan totalWaited = TimeSpan.Zero;
		int totalAttempts = 0;

		for (int i = 0; i < ladder.Count; i++)
		{
			try
			{
				AcquireLock(ladder[i].Window, ladder[i].Poll, token);
				break;
			}
			catch (DatabaseBusyException e)
			{
				// Best-effort busy message on every attempt so a modal waiter is
				// established early and stays up through the retry sequence.
				AppMessenger.Send(new CaseDatabaseBusyMessage());

				// The underlying busy exception is in InnerException.
				// LockFileBusyException carries Duration/Attempts, so
				// we can roll up retry totals across rungs.
				var busyEx = e.InnerException as IO.LockFileBusyException;
				// For example, if two rungs with 1s and 2s windows fail without a
				// LockFileBusyException, the totals are 3s waited and 0 attempts.
				totalWaited += busyEx?.Duration ?? ladder[i].Window;
				totalAttempts += busyEx?.Attempts ?? 0;

				// Re-throw on last attempt with cumulative duration since the
				// outer DatabaseOpen logs the exception directly and would
				// otherwise show only the final rung's short elapsed.
				if (i == ladder.Count - 1)
				{
					// If the inner exception is not a LockFileBusyException, the last rung's
					// exception is rethrown unchanged.
					if (busyEx is not null)
						throw new DatabaseBusyException(
							new IO.LockFileBusyException(busyEx.LockPath, busyEx.Mode,
								totalWaited, totalAttempts, busyEx.InnerException),
							doNotRetry: false);

					throw;
				}
			}
		}
	}

	protected void AcquireLock(TimeSpan timeout, TimeSpan retryInterval, CancellationToken token)
	{
		using (TimedLocker.Lock(SyncLock))
		{
			Guard.AreEqual(_repositoryLockState, RepositoryLockState.None);
			Guard.IsNull(_repositoryLockFile);
			// The state is claimed under SyncLock, but the file lock is taken outside it, so a
			// long wait does not block ReleaseLock or other callers.
			_repositoryLockState = RepositoryLockState.Acquiring;
		}

		var mode = IsWriteable
			? IO.LockFileMode.WriteExclusive
			: IO.LockFileMode.ReadShared;

		var lockFile = new IO.LockFile(LockFilePath, mode, DataContext.FileManager);
		bool acquired = false;
		try
		{
			if (lockFile.AcquireLock(timeout, retryInterval, token))
			{
				Guard.AreEqual(_repositoryLockState, RepositoryLockState.Acquiring);
				_repositoryLockState = RepositoryLockState.Acquired;
				_repositoryLockFile = lockFile;
				acquired = true;
			}
		}
		finally
		{
			using (TimedLocker.Lock(SyncLock))
			{
				// Covers both a false return and an exception: the file is disposed and the state
				// goes back to None, so a later attempt passes the guards.
				if (!acquired)  // exception leaves us in a bad state!
				{
					Guard.AreEqual(_repositoryLockState, RepositoryLockState.Acquiring);
					lockFile.Dispose();
					_repositoryLockState = RepositoryLockState.None;
					_repositoryLockFile = null;
				}
			}
		}

		if (!acquired)
		{
			var busyEx = lockFile.GetBusyException();

			// If OS-level write contention is what's starving us (e.g. WAL
			// checkpoint, antivirus, replication), surface as DatabaseUnavailable
			// instead of DatabaseBusy so the user sees a persistent warning rather
			// than a silent retry that will keep failing for the duration of the
			// contention.
			var unavailable = DatabaseUnavailableException.TryCreate(
				Database.Path, DataContext.FileManager, busyEx);
			if (unavailable is not null && unavailable.Reason == DatabaseUnavailableReason.WriteConflict)
			{
				// False on the zero-timeout DisallowRetries path.
				unavailable.HadGracePeriod = timeout > TimeSpan.Zero;
				throw unavailable;
			}

			// Every other failure, including an unavailable result with another reason, becomes a
			// retryable busy exception.
			throw new DatabaseBusyException(busyEx, doNotRetry: false);
		}
	}

	protected void ReleaseLock()
	{
		using var _ = TimedLocker.Lock(SyncLock, true);
		// Needs a held lock, so calling it twice, or after a failed begin has already released,
		// fails the guard.
		Guard.AreEqual(_repositoryLockState, RepositoryLockState.Acquired);
		Guard.IsNotNull(_repositoryLockFile);
		var lockFile = _repositoryLockFile;
		_repositoryLockFile = null;
		lockFile?.Dispose();
		_repositoryLockState = RepositoryLockState.None;
	}

	/// <summary>
	/// Valid only after a transaction has begun, because Transaction throws when none is set.
	/// </summary>
	protected Task<TResult> Run<TResult>(Func<IExecutionStatus, TResult> work, CancellationToken token = default)
		=> Run(work, Transaction.Id, token);

	protected async Task<TResult> Run<TResult>(Func<IExecutionStatus, TResult> work,
		int transactionId, CancellationToken token = default)
	{
		token.ThrowIfCancellationRequested();

		using var executionToken = CreateToken();
		var workItem = executionToken.CreateWork(s =>
		{
			// The work scope is entered on the queue side around the work itself; a null scope
			// from EnterWork is allowed by using.
			using (EnterWork()) return work(s);
		});
		TransactionQueue.Enqueue(workItem, transactionId);
		return await workItem.Task.ConfigureAwait(false);
	}

	protected abstract ExecutionToken CreateToken();

	protected IDisposable? EnterWork()
	{
		return (_transaction as IWorkScopedTransaction)?.EnterWork();
	}

	protected async Task Run(Action<IExecutionStatus> work, CancellationToken token = default)
	{
		token.ThrowIfCancellationRequested();

		using var executionToken = CreateToken();
		var workItem = executionToken.CreateWork(s =>
		{
			using (EnterWork()) work(s);
		});
		// Reads Transaction.Id, so like the id-less Run<TResult> it needs an active transaction.
		TransactionQueue.Enqueue(workItem, Transaction.Id);
		await workItem.Task.ConfigureAwait(false);
	}

	protected override void Dispose(bool disposing)
	{
		base.Dispose(disposing);
		// Base disposal runs first, then any open transaction is ended and its lock released.
		EndTransaction();
	}

	private IO.LockFile? _repositoryLockFile;
	private RepositoryLockState _repositoryLockState;
	private ITransaction? _transaction;
	private readonly string _id;
}
