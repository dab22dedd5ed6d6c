using System;
using System.Diagnostics;
using System.Threading;

namespace OblaRo
{
	/// <summary>
	/// Hands a second launch to the copy that is already running.
	///
	/// A named mutex tells a second process that a copy is already running; a pair of
	/// named events lets it signal that copy and wait for its acknowledgement. When the
	/// running copy exits without answering, the waiting process takes the mutex over
	/// and carries on as the instance.
	/// </summary>
	public sealed class SingleInstanceHandshake: IDisposable
	{
		/// <summary>How often a waiting launch signals the running instance again.</summary>
		public static readonly TimeSpan DefaultRetryInterval = TimeSpan.FromMilliseconds(500);

		/// <summary>
		/// How long a launch waits for an answer before reporting that it timed out.
		/// </summary>
		public static readonly TimeSpan DefaultTakeoverTimeout = TimeSpan.FromSeconds(15);

		private readonly EventWaitHandle _launched;
		private readonly ManualResetEvent _stop = new(false);

		private readonly EventWaitHandle _acknowledged;
		private readonly Mutex _mutex;
		private Thread? _listener;
		private bool _ownsMutex;

		/// <summary>Opens the named objects shared by every copy of OblaRo.</summary>
		public static SingleInstanceHandshake Open(string mutexName, string launchedName, string acknowledgedName) => new(
			new Mutex(true, mutexName, out bool owned),
			owned,
			new EventWaitHandle(false, EventResetMode.AutoReset, launchedName),
			new EventWaitHandle(false, EventResetMode.AutoReset, acknowledgedName));

		internal SingleInstanceHandshake(Mutex mutex, bool ownsMutex, EventWaitHandle launched, EventWaitHandle acknowledged)
		{
			_mutex = mutex;
			_ownsMutex = ownsMutex;
			_launched = launched;
			_acknowledged = acknowledged;
		}

		/// <summary>Whether this process holds the mutex.</summary>
		public bool IsOwner => _ownsMutex;

		/// <summary>
		/// Waits for the running instance's answer to this launch, signalling it again
		/// every <paramref name="retryInterval"/> until it answers, exits, or
		/// <paramref name="takeoverTimeout"/> has passed.
		/// </summary>
		public SingleInstanceEntry Enter(TimeSpan retryInterval, TimeSpan takeoverTimeout, Action? beforeSignalling = null)
		{
			if (_ownsMutex)
			{
				return SingleInstanceEntry.First;
			}
			beforeSignalling?.Invoke();

			// Cleared up front, so an acknowledgement left behind by an earlier launch can
			// never answer this one.
			_acknowledged.Reset();
			// The mutex comes first, so WaitAny's index 0 means the owner released or abandoned it
			// and 1 means an acknowledgement.
			var waitHandles = new WaitHandle[] { _mutex, _acknowledged };
			var stopwatch = Stopwatch.StartNew();
			do
			{
				// The launched event auto-resets and may be consumed before the listener runs, so
				// it is set again on every retry.
				_launched.Set();
				int handle;
				try
				{
					handle = WaitHandle.WaitAny(waitHandles, retryInterval);
				}
				catch (AbandonedMutexException)
				{
					// The owner exited without releasing the mutex; this process now holds it.
					handle = 0;
				}

				// Index 0 is taking the mutex: from here this process is the instance and must
				// release it on Dispose.
				if (handle == 0)
				{
					_ownsMutex = true;
					// Clears the signal this process just set, so its own listener does not answer
					// a launch that was its own.
					_launched.Reset();
					return SingleInstanceEntry.TookOver;
				}
				if (handle == 1)
				{
					return SingleInstanceEntry.Answered;
				}
			}
			// The timeout is checked after each wait, so at least one signal always goes out, even
			// with a zero timeout.
			while (stopwatch.Elapsed is { } waited
				&& waited < takeoverTimeout);

			return SingleInstanceEntry.TimedOut;
		}

		/// <summary>
		/// Answers launches on a background thread until <see cref="Dispose"/> is called:
		/// while <paramref name="canAnswer"/> is true the launch is acknowledged and
		/// <paramref name="answer"/> runs, otherwise <paramref name="unanswered"/> runs.
		/// </summary>
		public void Listen(Func<bool> canAnswer, Action answer, Action? unanswered = null)
		{
			ArgumentNullException.ThrowIfNull(canAnswer);
			ArgumentNullException.ThrowIfNull(answer);
			// A second listener would race the first for the same auto-reset event.
			if (_listener is not null)
			{
				throw new InvalidOperationException("Already listening.");
			}

			_listener = new Thread(() =>
			{
				var waitHandles = new WaitHandle[] { _stop, _launched };
				// Index 0 is the stop event; it comes first so WaitAny prefers stopping when both
				// are set, and the loop ends on Dispose.
				while (WaitHandle.WaitAny(waitHandles) == 1)
				{
					try
					{
						if (canAnswer())
						{
							// The acknowledgement goes out before the answer runs, so the
							// waiting launch is released first.
							_acknowledged.Set();
							answer();
						}
						else
						{
							unanswered?.Invoke();
						}
					}
					catch (Exception ex)
					{
						// Nothing upstream would catch this on the listener thread.
						Trace.WriteLine($"[{nameof(SingleInstanceHandshake)}] {ex}");
					}
				}
			})
			{
				// A background thread does not keep the process alive if Dispose is never called.
				IsBackground = true,
				Name = "Single instance listener",
			};
			_listener.Start();
		}

		/// <summary>Stops listening and releases the mutex, if this process holds it.</summary>
		public void Dispose()
		{
			// The stop is signalled and the thread joined before the handles are disposed, so the
			// listener never waits on a disposed handle.
			_stop.Set();
			_listener?.Join();
			_listener = null;

			// The flag is cleared before release so a second Dispose does not release twice.
			if (_ownsMutex)
			{
				_ownsMutex = false;
				_mutex.ReleaseMutex();
			}
			_mutex.Dispose();
			_launched.Dispose();
			_acknowledged.Dispose();
			_stop.Dispose();
		}
	}
}
