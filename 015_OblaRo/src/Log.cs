using OblaRo.Extensions;
using OblaRo.Logging;
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;

namespace OblaRo;

/// <summary>
/// Exposes common logging facilities.
/// </summary>
public static class Log
{
	#region Statements delegate

	/// <summary>
	/// Null until Initialize is called. While null, IsEnabled returns false and every Message,
	/// Info, Warning, Error and Handle call is dropped.
	/// </summary>
	private static ILogger? _instance;

	/// <summary>
	/// Initializes a logger.
	/// </summary>
	/// <param name="logger"></param>
	public static void Initialize(ILogger logger)
	{
		// Replaces any earlier logger without synchronization; later calls use the new instance.
		_instance = logger;
	}

	/// <summary>
	/// Writes a line to standard output.
	/// </summary>
	/// <param name="message"></param>
	public static void StdOut(string message)
	{
		Console.WriteLine(message);
	}

	/// <summary>
	/// Writes an entry.
	/// </summary>
	/// <param name="message"></param>
	/// <param name="duration"></param>
	/// <param name="instanceId"></param>
	/// <param name="path"></param>
	public static void ToFile(string message, TimeSpan duration, string instanceId, string path)
	{
		ToFile(message, null, duration, instanceId, path);
	}

	/// <summary>
	/// Writes an entry.
	/// </summary>
	/// <param name="message"></param>
	/// <param name="detail"></param>
	/// <param name="instanceId"></param>
	/// <param name="path"></param>
	public static void ToFile(string message, string? detail, string instanceId, string path)
	{
		ToFile(message, detail, null, instanceId, path);
	}

	/// <summary>
	/// Writes an entry.
	/// </summary>
	/// <param name="message"></param>
	/// <param name="detail"></param>
	/// <param name="duration"></param>
	/// <param name="instanceId"></param>
	/// <param name="path"></param>
	public static void ToFile(string message, string? detail, TimeSpan? duration, string instanceId, string path)
	{
		ToFileInternal(message, detail, duration, instanceId, path);
	}

	/// <summary>
	/// Writes an entry.
	/// </summary>
	/// <param name="message"></param>
	/// <param name="detail"></param>
	/// <param name="duration"></param>
	/// <param name="instanceId"></param>
	/// <param name="path"></param>
	private static void ToFileInternal(string message, string? detail, TimeSpan? duration, string instanceId, string path)
	{
		var machineName = Environment.MachineName;
		var success = false;
		// The loop condition decrements before testing, so 20 gives up to 21 attempts, with a 50
		// ms sleep after each IOException, about one second in total. Other exception types are
		// not retried and propagate. If every attempt fails, the entry is dropped without notice.
		var attempts = 20; /* for highly contentious writes between mulitple instances */
		var now = DateTime.Now;
		// Only the local time of day is written, e.g. [09:05:03.007].
		var time = $"[{now.Hour:00}:{now.Minute:00}:{now.Second:00}.{now.Millisecond:000}]";
		// N0 rounds to whole milliseconds and uses the current culture's group separator, e.g.
		// 1234.6 ms gives "1,235 ms" under en-US.
		var durationText = duration.HasValue ? $"{duration.Value.TotalMilliseconds:N0} ms" : string.Empty;
		// Fields are tab-separated. An empty detail or duration still emits its tab, so every line
		// has six columns.
		var entry = $"{time}\t{machineName}\t{message}\t{detail}\t{durationText}\t{instanceId}";

		do
		{
			try
			{
				// The lock orders writers inside this process only. Other processes are kept out
				// by FileShare.Read, which admits readers but makes a second writer's open fail
				// with IOException, hence the retry loop.
				lock (_fileLock)
				{
					using (var stream = new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.Read))
					{
						// OpenOrCreate plus a seek to the end appends. FileMode.Append only
						// accepts write access, not ReadWrite.
						stream.Seek(0, SeekOrigin.End);

						using (var writer = stream.CreateTextWriter(false))
						{
							writer.WriteLine(entry);
							writer.Flush();        // Force through to the underlying stream
							stream.Flush();        // Flush to disk before releasing the lock
							success = true;
						}
					}
				}
			}
			catch (IOException)
			{
				// The sleep runs after the lock is released, so other threads in this process can
				// write meanwhile.
				Thread.Sleep(50);
			}

			if (success)
			{
				break;
			}
		}
		while (--attempts >= 0);
	}

	/// <summary>
	/// Writes a line to standard output.
	/// </summary>
	/// <param name="message"></param>
	[Conditional("DEBUG")]
	public static void DebugOut(string message, string? meta = null)
	{
		var at = DateTime.Now.ToString("HH:mm:ss.fff");
	}

	#endregion

	#region Logging

	/// <summary>
	/// Specifies whether to log all messages.
	/// </summary>
	public static bool Verbose { get; set; }

	/// <summary>
	/// Logs a message to the logger.
	/// </summary>
	/// <param name="message"></param>
	/// <param name="details"></param>
	/// <param name="level"></param>
	/// <param name="feature"></param>
	/// <param name="suppressDialog"></param>
	/// <param name="memberName"></param>
	/// <param name="sourceFilePath"></param>
	/// <param name="sourceLineNumber"></param>
	public static void Message(string message, string? details, LogLevel level = LogLevel.Information, LogAspect feature = LogAspect.Other, bool suppressDialog = false, [CallerMemberName] string? memberName = null, [CallerFilePath] string? sourceFilePath = null, [CallerLineNumber] int sourceLineNumber = 0)
	{
		// Fire-and-forget: the call returns without waiting for the logger, and faults go to
		// Trace.
		MessageInternal(message, details, level, feature, null, suppressDialog, memberName, sourceFilePath, sourceLineNumber)
			.ObserveLoggerFault();
	}

	/// <summary>
	/// Logs a message to the logger.
	/// </summary>
	/// <param name="message"></param>
	/// <param name="feature"></param>
	/// <param name="memberName"></param>
	/// <param name="sourceFilePath"></param>
	/// <param name="sourceLineNumber"></param>
	public static void Info(string message, LogAspect feature = LogAspect.Other, [CallerMemberName] string? memberName = null, [CallerFilePath] string? sourceFilePath = null, [CallerLineNumber] int sourceLineNumber = 0)
	{
		MessageInternal(message, null, LogLevel.Information, feature, null, false, memberName, sourceFilePath, sourceLineNumber)
			.ObserveLoggerFault();
	}

	/// <summary>
	/// Logs a named state and its value, only when <see cref="Verbose"/> is on.
	/// </summary>
	public static void State(string message, object? value, LogAspect feature = LogAspect.Other, [CallerMemberName] string? memberName = null, [CallerFilePath] string? sourceFilePath = null, [CallerLineNumber] int sourceLineNumber = 0)
	{
		if (Verbose)
			Info($"{message}: {value}", feature, memberName, sourceFilePath, sourceLineNumber);
	}

	/// <summary>
	/// Logs a message to the logger.
	/// </summary>
	/// <param name="message"></param>
	/// <param name="details"></param>
	/// <param name="feature"></param>
	/// <param name="memberName"></param>
	/// <param name="sourceFilePath"></param>
	/// <param name="sourceLineNumber"></param>
	public static void Warning(string message, LogAspect feature = LogAspect.Other, string? details = null, [CallerMemberName] string? memberName = null, [CallerFilePath] string? sourceFilePath = null, [CallerLineNumber] int sourceLineNumber = 0)
	{
		MessageInternal(message, details, LogLevel.Warning, feature, null, false, memberName, sourceFilePath, sourceLineNumber)
			.ObserveLoggerFault();
	}

	/// <summary>
	/// Logs a message to the logger.
	/// </summary>
	/// <param name="message"></param>
	/// <param name="details"></param>
	/// <param name="feature"></param>
	/// <param name="memberName"></param>
	/// <param name="sourceFilePath"></param>
	/// <param name="sourceLineNumber"></param>
	public static void Error(string message, LogAspect feature = LogAspect.Other, string? details = null, [CallerMemberName] string? memberName = null, [CallerFilePath] string? sourceFilePath = null, [CallerLineNumber] int sourceLineNumber = 0)
	{
		MessageInternal(message, details, LogLevel.Error, feature, null, false, memberName, sourceFilePath, sourceLineNumber)
			.ObserveLoggerFault();
	}

	/// <summary>
	/// Logs an exception.
	/// </summary>
	/// <param name="exception"></param>
	/// <param name="feature"></param>
	/// <param name="suppressDialog"></param>
	/// <param name="memberName"></param>
	/// <param name="sourceFilePath"></param>
	/// <param name="sourceLineNumber"></param>
	public static void Handle(Exception exception, LogAspect feature = LogAspect.Other, bool suppressDialog = false, [CallerMemberName] string? memberName = null, [CallerFilePath] string? sourceFilePath = null, [CallerLineNumber] int sourceLineNumber = 0)
	{
		var unwrapped = exception.Unwrap();

		if (unwrapped is OperationCanceledException)
		{
			// Cancellations are never logged.
			return;
		}

		// _handleDepth is a non-nullable int, so the pattern always matches and only the depth
		// test matters. Past 8 nested Handle calls on one thread, the exception is written to
		// Trace and dropped.
		if (_handleDepth is { } depth && depth >= MaxHandleDepth)
		{
			Trace.WriteLine($"[{nameof(Log)}] Handle recursion limit reached; dropping: {unwrapped}");

			return;
		}

		// The finally restores the depth even if MessageInternal throws synchronously, so one
		// failure does not leave the thread stuck at the limit.
		_handleDepth++;

		try
		{
			// Message and details come from the unwrapped exception, but the original exception is
			// what reaches the logger.
			var message = unwrapped.Message;
			var details = unwrapped.ToString();

			// Fire-and-forget (but still observe faults)
			MessageInternal(message, details, LogLevel.Error, feature, exception, suppressDialog, memberName, sourceFilePath, sourceLineNumber)
				.ObserveLoggerFault();
		}
		finally
		{
			_handleDepth--;
		}
	}

	/// <summary>
	/// Gets whether a message for the specified level and/or aspect would be logged.
	/// </summary>
	/// <param name="level"></param>
	/// <param name="aspect"></param>
	/// <returns></returns>
	public static bool IsEnabled(LogLevel level, LogAspect aspect)
	{
		return _instance?.IsEnabled(level, aspect) ?? false;
	}

	/// <summary>
	/// Gets whether a message for the specified level and/or aspect would be logged.
	/// </summary>
	/// <param name="level"></param>
	/// <returns></returns>
	public static bool IsEnabled(LogLevel level)
	{
		return _instance?.IsEnabled(level, null) ?? false;
	}

	/// <summary>
	/// Gets whether a message for the specified level and/or aspect would be logged.
	/// </summary>
	/// <param name="aspect"></param>
	/// <returns></returns>
	public static bool IsEnabled(LogAspect aspect)
	{
		return _instance?.IsEnabled(null, aspect) ?? false;
	}

	private static async Task<LogMessage?> MessageInternal(string message, string? details, LogLevel level, LogAspect feature, Exception? exception, bool suppressDialog, string? memberName, string? sourceFilePath, int sourceLineNumber)
	{
		// Filtering happens before the LogMessage is allocated, so a disabled message costs only
		// this check.
		if (!IsEnabled(level, feature))
		{
			return null;
		}

		var wrapper = new LogMessage(message, details, level, feature, exception, memberName, sourceFilePath, sourceLineNumber);

		// The overload below returns an already completed task, so this await finishes
		// synchronously; the logger's own work is not awaited.
		await MessageInternal(wrapper, suppressDialog);

		return wrapper;
	}

	private static Task<LogMessage> MessageInternal(LogMessage message, bool suppressDialog = false)
	{
		// The logger's task is observed, not awaited. Its faults end up in Trace, never in the
		// returned task.
		if (_instance is { } logger)
		{
			// We return the original message as a hint to the caller what happened
			logger.Message(message, suppressDialog)
				.ObserveLoggerFault();
		}

		return Task.FromResult(message);
	}

	/// <summary>
	/// Shared by every ToFile call whatever the path, so writes to different files also wait on
	/// each other.
	/// </summary>
	private static readonly object _fileLock = new object();

	/// <summary>
	/// A recursion guard. If MessageInternal itself throws and Handle catches it, it will
	/// call MessageInternal again, producing messages that will just continue to throw.
	/// We need to break such a cycle to avoid stack overflows.
	/// </summary>
	private const int MaxHandleDepth = 8;

	/// <summary>
	/// Tracks how many levels deep we are in Handle
	/// </summary>
	[ThreadStatic]
	private static int _handleDepth = 0;

	/// <summary>
	/// Ensures that a trace handling exceptions don't cascade into a stack overflow (something we can't catch).
	/// </summary>
	/// <param name="task"></param>
	/// <returns></returns>
	private static void ObserveLoggerFault(this Task task)
	{
		// OnlyOnFaulted skips the continuation for successful or cancelled tasks, and
		// ExecuteSynchronously runs it on the thread that faults the task. Writing to Trace
		// instead of Log keeps a failing logger from feeding itself.
		task.ContinueWith(t =>
		{
			// Get the flattened inner exceptions
			var exception = t.Exception?.Unwrap();

			if (exception is null || exception is OperationCanceledException)
			{
				return;
			}

			// We’re inside the logger — avoid further logging by writing to Trace
			Trace.WriteLine($"[{nameof(Log)}] The logger failed while handling a message: {exception}");
		},
		TaskContinuationOptions.OnlyOnFaulted | TaskContinuationOptions.ExecuteSynchronously);
	}

	#endregion
}
