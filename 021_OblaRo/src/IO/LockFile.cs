using System.Diagnostics.CodeAnalysis;

namespace OblaRo.IO
{
    /// <summary>
    /// Represents a cross-platform lock on a file.
    /// </summary>
    public class LockFile : Disposable
    {
        /// <summary>
        /// Guards _lockState, _lockFileStream and _lockTime. The retry loop runs outside it, so
        /// waiting for a lock never holds this monitor.
        /// </summary>
        protected readonly object SyncLock = new object();

        private FileStream? _lockFileStream;
        private LockFileState _lockState;
        private DateTime? _lockTime;
        private readonly bool _isLogEnabled;
        private System.Exception? _lastAcquireFailure;
        private int _lastAcquireAttempts;
        private TimeSpan _lastAcquireDuration;

        /// <summary>
        /// Initializes a new instance of the <see cref="LockFile"/> class and your primary lock file path.
        /// </summary>
        /// <param name="path"></param>
        /// <param name="mode"></param>
        /// <param name="fileManager"></param>
        public LockFile(string path, LockFileMode mode, IFileManager fileManager)
        {
            this.LockPath = path;
            // Both pending markers sit beside the lock file, e.g. "case.lock" gives
            // "case.lock-pending-exclusive" and "case.lock-pending".
            this.PendingExclusiveLockPath = GetPendingLockFilePath(path, LockFileMode.WriteExclusive);
            this.PendingSharedLockPath = GetPendingLockFilePath(path, LockFileMode.ReadShared);
            this.Mode = mode;
            this.FileManager = fileManager;
        }

        /// <summary>
        /// Gets the actual path of your lock file.
        /// </summary>
        public string LockPath { get; }

        /// <summary>
        /// Gets the actual path of your pending shared lock file.
        /// </summary>
        public string PendingSharedLockPath { get; }

        /// <summary>
        /// Gets the actual path of your pending exclusive lock file.
        /// </summary>
        public string PendingExclusiveLockPath { get; }

        /// <summary>
        /// Gets a value indicating whether this lock was successfully acquired.
        /// </summary>
        public bool IsLocked => _lockState == LockFileState.Acquired;

        /// <summary>
        /// Gets the mode of the lock.
        /// </summary>
        public LockFileMode Mode { get; }

        protected IFileManager FileManager { get; }

        /// <summary>
        /// Attempt to acquire a lock on the file determined by <see cref="LockPath"/>.
        /// </summary>
        public bool AcquireLock(CancellationToken token = default)
        {
            // With a zero timeout the do-while makes exactly one attempt and never sleeps.
            return AcquireLock(TimeSpan.Zero, TimeSpan.Zero, token);
        }

        /// <summary>
        /// Attempt to acquire a lock on the file determined by <see cref="LockPath"/>.
        /// </summary>
        public bool AcquireLock(TimeSpan timeout, TimeSpan retryInterval, CancellationToken token = default)
        {
            // Mark current state as acquiring.
            using (TimedLocker.Lock(SyncLock))
            {
                // An instance must be idle to start acquiring; it cannot acquire twice without a
                // ReleaseLock in between.
                Guard.AreEqual(_lockState, LockFileState.None);
                Guard.IsNull(_lockFileStream);
                _lockState = LockFileState.Acquiring;
            }

            // The deadline is fixed before the first attempt. For example, a 5 s timeout with a
            // 250 ms interval allows roughly 20 attempts.
            var start = DateTime.Now;
            var endTime = start + timeout;
            var success = false;
            // These are reset per call, so GetBusyException only ever describes the latest call.
            _lastAcquireFailure = null;
            _lastAcquireAttempts = 0;
            _lastAcquireDuration = TimeSpan.Zero;

            // Declared outside the try so the outer finally can release the pending lock
            // on any exit path (success, exception, or timeout).
            FileStream? lockStream = null;
            FileStream? pendingStream = null;

            try
            {
                this.LogToFile($"Acquiring lock ({Mode})...");

                do
                {
                    // This check is outside the inner try, so cancellation propagates instead of
                    // being retried; the outer finally still resets state and removes the pending
                    // marker.
                    token.ThrowIfCancellationRequested();

                    _lastAcquireAttempts++;

                    try
                    {
                        // A writer places its pending marker once and keeps it across retries. If
                        // placing the marker throws, the attempt fails and the next pass tries
                        // again.
                        if (Mode == LockFileMode.ReadShared)
                        {
                            // Readers must not advertise "pending" because writers defer based on it.
                            // Advertising pending as a reader causes readers and writers to fight
                            // on each other's pending markers, starving both.
                            this.LogToFile("Skipping pending-exclusive check to avoid deadlocking");
                        }
                        else if (Mode == LockFileMode.WriteExclusive && pendingStream == null)
                        {
                            // If we're looking for an exclusive lock, place an exclusive pending lock.
                            pendingStream = PlaceLockFile(PendingExclusiveLockPath, LockFileMode.WriteExclusive);

                            this.LogToFile("Pending held (exclusive)", DateTime.Now - start);
                        }

                        // lockStream is only assigned when the lock is taken, which also ends the
                        // loop, so every attempt starts with it null.
                        Guard.IsNull(lockStream);

                        // Readers open with Read/FileShare.Read, so many readers coexist. A writer
                        // opens with Write/FileShare.None, so it fails while any reader or writer
                        // holds the file, and blocks everyone else while it holds it.
                        lockStream = PlaceLockFile(LockPath, Mode);

                        this.LogToFile("Lock held", DateTime.Now - start);

                        // Got the lock, so mark it.
                        using (TimedLocker.Lock(SyncLock))
                        {
                            Guard.AreEqual(_lockState, LockFileState.Acquiring);
                            _lockState = LockFileState.Acquired;

                            // Ownership of the stream moves to the instance here; ReleaseLock is
                            // what disposes it.
                            _lockFileStream = lockStream;
                            _lockTime = DateTime.Now;

                            success = true;
                        }
                    }
                    catch (UnauthorizedAccessException uae) // Expected when file is locked.
                    {
                        // Don't need to release a lock for the lock file because this was locked. Retry.
                        this._lastAcquireFailure = uae;
                        // Sharing failures are the normal contention case; the attempt is recorded
                        // and retried until the deadline.
                        this.LogToFile("Lock hold failed with UAE: '" + uae.Message + "'", DateTime.Now - start);
                    }
                    catch (IOException ioe) // Expected when file is locked with FileShare.None.
                    {
                        // Don't need to release a lock for the lock file because this was locked. Retry.
                        this._lastAcquireFailure = ioe;
                        this.LogToFile("Lock hold failed with IOE: '" + ioe.Message + "'", DateTime.Now - start);
                    }
                    catch (Exception ex)
                    {
                        // Unexpected errors are also swallowed and retried rather than thrown; the
                        // last one is kept for GetBusyException.
                        this._lastAcquireFailure = ex;
                        this.LogToFile("Exception while locking: \t" + ex.GetType().Name, DateTime.Now - start);
                    }

                    // Sleep to allow another attempt after a timeout.
                    if (!success && timeout > TimeSpan.Zero)
                    {
                        // The sleep also runs after the final failing attempt, so a call can
                        // overrun the timeout by up to one retry interval. A zero interval retries
                        // without pausing.
                        Thread.Sleep(retryInterval);
                    }
                }
                while (!success && DateTime.Now < endTime);
            }
            finally
            {
                using (TimedLocker.Lock(SyncLock))
                {
                    // On failure the state returns to None, so the same instance may try again.
                    if (!success)
                    {
                        Guard.AreEqual(_lockState, LockFileState.Acquiring);
                        _lockState = LockFileState.None;
                    }

                    var duration = DateTime.Now - start;
                    _lastAcquireDuration = duration;

                    // Release pending-exclusive on every exit path — success and
                    // failure alike.
                    if (pendingStream != null)
                    {
                        var reason = success ? "had exclusive lock" : "timed out";
                        // The marker handle is opened with FileShare.None, so it must be closed
                        // before File.Delete or the delete would collide with our own handle.
                        pendingStream.Dispose();

                        // Failing to delete is tolerated: another writer may already hold its own
                        // marker on the same path.
                        if (SafeDelete(PendingExclusiveLockPath))
                        {
                            this.LogToFile($"Pending released ({reason})", duration);
                        }
                        else
                        {
                            this.LogToFile($"Pending released ({reason}; failed to delete)", duration);
                        }
                    }
                }
            }

            return success;
        }

        /// <summary>
        /// Returns a <see cref="LockFileBusyException"/> describing the most recent failed
        /// <see cref="AcquireLock(TimeSpan, TimeSpan, CancellationToken)"/> call. Callers should
        /// invoke this immediately after a <c>false</c> return from <c>AcquireLock</c> — it
        /// reflects only the failure from the most recent attempt.
        /// </summary>
        public LockFileBusyException GetBusyException()
        {
            // Built from the fields of the most recent AcquireLock call; calling it before any
            // attempt yields zero attempts and no inner failure.
            return new LockFileBusyException(LockPath, Mode, _lastAcquireDuration, _lastAcquireAttempts, _lastAcquireFailure);
        }

        /// <summary>
        /// Attempt to release the lock, if any, after acquisition.
        /// </summary>
        public void ReleaseLock()
        {
            using (TimedLocker.Lock(SyncLock, true))
            {
                // Calling this when nothing is held does nothing, so Dispose after an explicit
                // release is harmless.
                if (!IsLocked) return;
                Guard.AreEqual(_lockState, LockFileState.Acquired);
                Guard.IsNotNull(_lockFileStream);
                Guard.IsNotNull(LockPath);

                // The handle is closed before deleting. With a shared lock the delete fails while
                // other readers still hold the file, and the file stays in place for them.
                _lockFileStream?.Dispose();
                _lockFileStream = null;
                _lockState = LockFileState.None;

                var lockTime = _lockTime;
                _lockTime = null;
                var now = DateTime.Now;
                // If no lock time was recorded, the logged duration is zero.
                var duration = now - (lockTime ?? now);

                if (this.SafeDelete(LockPath))
                {
                    this.LogToFile("Lock released", duration);
                }
                else
                {
                    this.LogToFile("Lock released (failed to delete)", duration);
                }
            }
        }

        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);

            if (disposing)
            {
                // The lock is released only on explicit disposal; the finalizer path leaves the
                // stream alone.
                ReleaseLock();
            }
        }

        /// <summary>
        /// Any mode other than WriteExclusive is treated as a shared read lock.
        /// </summary>
        private static FileStream PlaceLockFile(string path, LockFileMode mode)
        {
            if (mode != LockFileMode.WriteExclusive)
            {
                // Shared lock bits.
                return PlaceLockFileShared(path);
            }

            // Exclusive lock bits.
            return PlaceLockFileExclusive(path);
        }

        private static FileStream PlaceLockFileShared(string path)
        {
            // Shared read-only lock file:
            return new FileStream(path, FileMode.OpenOrCreate, FileAccess.Read, FileShare.Read);
        }

        private static FileStream PlaceLockFileExclusive(string path)
        {
            // Exclusive read-write lock file:
            return new FileStream(path, FileMode.OpenOrCreate, FileAccess.Write, FileShare.None);
        }

        protected void LogToFile(string message, TimeSpan? duration = null)
        {
            if (!_isLogEnabled) return;
            // The log file sits beside the lock, e.g. "case.lock" logs to "case.log.txt".
            Log.ToFile(message, Mode.ToString(), duration, this.ToString(), Path.ChangeExtension(LockPath, ".log.txt"));
        }

        /// <summary>
        /// Try to delete a file, but consume UAE and IOE if it fails because someone else should have the file locked.
        /// </summary>
        /// <returns>TRUE if deleted.</returns>
        private bool SafeDelete(string path)
        {
            try
            {
                File.Delete(path);
                return true;
            }
            catch (UnauthorizedAccessException)
            {
                // Expected if file is locked.
            }
            catch (IOException)
            {
                // Expected if file is locked.
            }
            return false;
        }

        #region Static members

        public static string GetPendingLockFileName(string lockFilePath, LockFileMode mode)
        {
            var suffix = mode == LockFileMode.WriteExclusive
                ? ".lock-pending-exclusive"
                : ".lock-pending";

            // Only the last extension is replaced, e.g. "case.lock" becomes
            // "case.lock-pending-exclusive". A name without an extension just gains the suffix:
            // "case" becomes "case.lock-pending".
            return Path.ChangeExtension(Path.GetFileName(lockFilePath), suffix);
        }

        public static string GetPendingLockFilePath(string lockFilePath, LockFileMode mode)
        {
            // Rejoins the pending file name with the lock file's own folder.
            return Path.Combine(Path.GetDirectoryName(lockFilePath)!, GetPendingLockFileName(lockFilePath, mode));
        }

        #endregion Static members
    }
}
