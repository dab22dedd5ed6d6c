using OblaRo.Data;

namespace OblaRo.IO;

/// <summary>
/// Case-level lock. Wraps <see cref="LockFile"/> with a retry policy that
/// walks a ladder of (window, poll) iterations.
/// <list type="bullet">
/// <item>
/// <description>
/// <see cref="Acquire"/> retries the CAS over a sequence of (window, poll)
/// iterations and throws <see cref="DatabaseBusyException"/> wrapping a
/// <see cref="LockFileBusyException"/> with cumulative attempt counts when
/// every iteration lost.
/// </description>
/// </item>
/// <item>
/// <description>
/// <see cref="TryAcquire"/> is the immediate single-attempt probe.
/// </description>
/// </item>
/// </list>
/// </summary>
/// <remarks>
/// <para>
/// Lock file path is the case database path's extension substituted with
/// <c>.lock</c> rather than appended (for example
/// <c>/Cases/My Show.sqlite</c> &#8594; <c>/Cases/My Show.lock</c> &#8212;
/// not <c>/Cases/My Show.sqlite.lock</c>).
/// </para>
/// </remarks>
public sealed class CaseDatabaseLock : IDisposable
{
	/// <summary>
	/// Lock file lives next to the case database at the same name with the
	/// extension swapped to <c>.lock</c>.
	/// </summary>
	public static string GetLockPath(string databasePath) => Path.ChangeExtension(databasePath, ".lock");

	/// <summary>
	/// Default retry ladder consumed by <see cref="Acquire(string, LockFileMode, IFileManager, CancellationToken, Action?, IReadOnlyList{(TimeSpan Window, TimeSpan Poll)}?)"/>
	/// when the caller does not pass its own. Three iterations
	/// (~18 s of total window).
	/// </summary>
	public static readonly IReadOnlyList<(TimeSpan Window, TimeSpan Poll)> RetryLadder =
	[
		// Iteration 1: 5 s budget, 500 ms CAS cadence.
		(TimeSpan.FromSeconds(5), TimeSpan.FromMilliseconds(500)),
		// Iteration 2: 6 s budget, 100 ms CAS cadence.
		(TimeSpan.FromSeconds(6), TimeSpan.FromMilliseconds(100)),
		// Iteration 3: 7 s budget, 20 ms CAS cadence.
		(TimeSpan.FromSeconds(7), TimeSpan.FromMilliseconds(20))
	];

	/// <summary>
	/// Reserve a lock on the case database path across the supplied retry
	/// ladder before surrendering. Throws <see cref="DatabaseBusyException"/>
	/// when every ladder iteration loses every CAS attempt.
	/// </summary>
	/// <param name="databasePath">Path to the case database (sibling <c>.lock</c> file is derived).</param>
	/// <param name="mode">Either <see cref="LockFileMode.Read"/> or <see cref="LockFileMode.Write"/>.</param>
	/// <param name="fileManager">File-system primitives.</param>
	/// <param name="token">Cancellation token checked before each ladder iteration.</param>
	/// <param name="onBusy">Optional callback invoked once per failed ladder iteration.</param>
	/// <param name="ladder">Optional retry ladder override; defaults to <see cref="RetryLadder"/>.</param>
	/// <exception cref="DatabaseBusyException">
	/// When every iteration loses; the inner <see cref="LockFileBusyException"/> exposes <see cref="LockFileBusyException.Duration"/> and <see cref="LockFileBusyException.Attempts"/>.
	/// </exception>
	/// <exception cref="OperationCanceledException">When <paramref name="token"/> is cancelled.</exception>
	public static CaseDatabaseLock Acquire(string databasePath, LockFileMode mode, IFileManager fileManager, CancellationToken token = default, Action? onBusy = null, IReadOnlyList<(TimeSpan Window, TimeSpan Poll)>? ladder = null)
	{
		ladder ??= RetryLadder;

		LockFileBusyException? lastBusy = null;
		// Sums of what each lost iteration reported, so the thrown exception describes the whole
		// ladder rather than only its last iteration.
		TimeSpan totalWindow = TimeSpan.Zero;
		int totalAttempts = 0;

		for (int iteration = 0; iteration < ladder.Count; iteration++)
		{
			token.ThrowIfCancellationRequested();

			(TimeSpan Window, TimeSpan Poll) step = ladder[iteration];
			// A fresh LockFile per iteration, because the one that lost in the previous iteration
			// has already been disposed.
			var lock_file = new LockFile(GetLockPath(databasePath), mode, fileManager);
			bool acquired = lock_file.AcquireLock(step.Window, step.Poll, token);

			if (acquired)
			{
				return new CaseDatabaseLock(lock_file);
			}

			// Read the busy details before disposing, since they come from this instance.
			lastBusy = lock_file.GetBusyException();
			totalWindow += lastBusy.Duration;
			totalAttempts += lastBusy.Attempts;

			// Release the losing handle before the next iteration or the throw, so no failed
			// attempt keeps a file handle open.
			lock_file.Dispose();

			// Called only after a lost iteration, including the last, so the caller sees one call
			// per failed iteration before the exception.
			onBusy?.Invoke();
		}

		// Final ladder iteration also lost. Surface the accumulated metadata.
		var aggregate = lastBusy is null
			? null
			: new LockFileBusyException(lastBusy.LockPath, mode, totalWindow, totalAttempts, lastBusy.InnerException);

		// lastBusy is still null only when the ladder is empty, because no iteration ran; the
		// exception is then thrown with no inner busy details.
		throw aggregate is null
			? new DatabaseBusyException("The case is in use on another computer. Please try again in a moment.")
			: new DatabaseBusyException("The case is in use on another computer. Please try again in a moment.", aggregate);
	}

	/// <summary>
	/// Immediate single-attempt acquire. Returns <see langword="null"/> when
	/// the lock could not be acquired.
	/// </summary>
	public static CaseDatabaseLock? TryAcquire(string databasePath, LockFileMode mode, IFileManager fileManager, CancellationToken token = default)
	{
		var lock_file = new LockFile(GetLockPath(databasePath), mode, fileManager);
		bool acquired = lock_file.AcquireLock(token);

		if (!acquired)
		{
			// Dispose the losing handle here, because a null return leaves the caller nothing to
			// dispose.
			lock_file.Dispose();
			return null;
		}

		return new CaseDatabaseLock(lock_file);
	}

	private CaseDatabaseLock(LockFile lockFile)
	{
		_lockFile = lockFile;
	}

	/// <inheritdoc/>
	public void Dispose()
	{
		// Exchange makes Dispose idempotent and safe under concurrent calls: only the first call
		// gets the LockFile and disposes it.
		LockFile? inner = Interlocked.Exchange(ref _lockFile, null);
		inner?.Dispose();
	}

	private LockFile? _lockFile;
}
