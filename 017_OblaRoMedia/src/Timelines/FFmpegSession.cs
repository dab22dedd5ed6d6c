using System.Diagnostics;
using System.Text;

using OblaRo.Threading;

namespace OblaRo.Media.Timelines;

/// <summary>
/// An ffmpeg process that stalled or failed, as an exception rather than a message. Throwing one
/// is what keeps a diagnostics file from rotting unread: the exception knows the arguments, and
/// its message points at the diagnostics file and the last lines on stderr.
/// </summary>
public sealed class FFmpegSessionException : Exception
{
	public FFmpegSessionFailure Kind { get; init; }

	public FFmpegSessionException(string message, string arguments, int? exitCode)
		: this(message, arguments, exitCode, Array.Empty<string>())
	{
	}

	public FFmpegSessionException(string message, string arguments, int? exitCode, IReadOnlyList<string> stderrTail, string diagnosticsPath = null)
		: base(BuildMessage(message, stderrTail, diagnosticsPath))
	{
		Arguments = arguments;
		ExitCode = exitCode;
		StderrTail = stderrTail;
		DiagnosticsPath = diagnosticsPath;
	}

	private static string BuildMessage(string message, IReadOnlyList<string> stderrTail, string diagnosticsPath)
	{
		var text = message;
		if (stderrTail.Count > 0)
			text += Environment.NewLine + string.Join(Environment.NewLine, stderrTail.TakeLast(4));
		if (diagnosticsPath is not null)
			text += Environment.NewLine + "Diagnostics: " + diagnosticsPath;
		return text;
	}

	public string Arguments { get; }
	public int? ExitCode { get; }
	public IReadOnlyList<string> StderrTail { get; }
	public string DiagnosticsPath { get; }

	public override string ToString()
	{
		return $"{base.ToString()}{Environment.NewLine}Arguments: {Arguments}{Environment.NewLine}stderr:{Environment.NewLine}" +
			string.Join(Environment.NewLine, StderrTail);
	}
}

/// <summary>
/// Runs one ffmpeg process and reports its progress and its outcome.
///
/// This exists to have an end: a bare <see cref="Process"/> ended when ffmpeg finished, and the
/// output and error streams were buffered without being read until it did, so a job that stopped
/// making progress left no trace at all. Here the streams are drained as they arrive, progress is
/// reported from ffmpeg's own -progress output, and a session that makes no progress is killed
/// and reported with its last diagnostics.
/// </summary>
public sealed class FFmpegSession
{
	/// <summary>The longest gap, once ffmpeg is rendering, between progress reports before the session is considered stalled.</summary>
	public static readonly TimeSpan DefaultStallTimeout = TimeSpan.FromSeconds(60);

	/// <summary>
	/// The longest gap before ffmpeg's first progress report. The first reports arrive while
	/// ffmpeg is still audio-analysing and filter-linking, so the startup budget is far larger
	/// than the stall budget: a first report that never comes is a job that never starts.
	/// </summary>
	public static readonly TimeSpan DefaultStartupTimeout = TimeSpan.FromMinutes(3);

	/// <summary>How much of ffmpeg's stderr is kept to report with a failure.</summary>
	private const int StderrTailLines = 120;

	private readonly string _ffmpegExePath;
	private readonly string _diagnosticsFolder;
	private readonly TimeSpan _stallTimeout;
	private readonly TimeSpan _startupTimeout;

	/// <summary>
	/// Arguments longer than this pass the filter graph through ffmpeg's -filter_complex_script
	/// file instead of inline. A composed video's single filter graph can grow past what a
	/// process command line comfortably holds, so the graph is written to a file instead.
	/// </summary>
	public const int MaxInlineArgumentLength = 8000;

	/// <summary>
	/// What one run was handed beyond its arguments: the evidence that gets attached when the
	/// session fails. Grouped so the run's outcome can carry all of it without threading two
	/// independently-nullable values through every call.
	/// </summary>
	private sealed record Attachments(string TimelineDump, string FilterScript);

	/// <param name="ffmpegExePath">The ffmpeg executable to run.</param>
	/// <param name="diagnosticsFolder">
	/// Where a failed session writes its arguments and its stderr. When null, nothing is written.
	/// </param>
	public FFmpegSession(
		string ffmpegExePath,
		string diagnosticsFolder = null,
		TimeSpan? stallTimeout = null,
		TimeSpan? startupTimeout = null)
	{
		_ffmpegExePath = ffmpegExePath;
		_diagnosticsFolder = diagnosticsFolder;
		_stallTimeout = stallTimeout ?? DefaultStallTimeout;
		_startupTimeout = startupTimeout ?? DefaultStartupTimeout;

		// A startup budget shorter than the stall budget would make the first silence judged more
		// harshly than later ones, so it is raised to at least the stall timeout.
		if (_startupTimeout < _stallTimeout)
			_startupTimeout = _stallTimeout;
	}

	/// <summary>
	/// Whether an IO failure came from the other end of a pipe closing rather than from disk IO.
	/// ffmpeg can finish reading a pipe it decided the graph does not need (a -shortest race, an
	/// overlay that never samples once its main input has ended) and close it; the producer then
	/// fails writing into a pipe with no reader. .NET reports each spelling of that differently:
	/// EPIPE as errno 32, a Windows pipe close as ERROR_BROKEN_PIPE or ERROR_NO_DATA, or a message
	/// that names the pipe.
	/// </summary>
	public static bool IsBrokenPipe(IOException ex)
	{
		if (ex is FileNotFoundException or DirectoryNotFoundException or PathTooLongException)
			return false;

		var hr = ex.HResult;
		// The first two are Windows pipe errors surfaced as HRESULTs; 32 is EPIPE as errno.
		// Missing-file and path errors are excluded first because their messages can mention a
		// path that contains "pipe".
		if (hr is unchecked((int)0x8007006D) or unchecked((int)0x800700E8) or 32)
			return true;

		// Last resort: any other IOException whose message names a pipe is treated as a closed
		// reader, which may also match failures from the producer's own pipe handling.
		return ex.Message.Contains("pipe", StringComparison.OrdinalIgnoreCase);
	}

	/// <param name="outputPath">
	/// The file ffmpeg is writing. When set, its disappearance after a clean exit is a failure.
	/// </param>
	public async Task Run(string arguments, TimeSpan? expectedDuration, string outputPath, IExecutionStatus status)
	{
		await Run(arguments, expectedDuration, outputPath, status, Array.Empty<FFmpegPipe>(), null).ConfigureAwait(false);
	}

	/// <summary>
	/// Runs a composed job: its single lavfi graph through the -filter_complex_script file where it
	/// is too long to pass inline, its timeline dump as the failure attachment, and a
	/// <see cref="FFmpegPlan"/> that says neither arrives as a regular input.
	/// </summary>
	public async Task Run(
		FFmpegPlan plan,
		string outputPath,
		IExecutionStatus status,
		IPipeSourceProvider pipeSources = null,
		string timelineDump = null)
	{
		var filterGraph = plan.FilterGraph;
		// The inline path is taken when there is no separate graph or the whole argument string
		// fits; only then is no script file written.
		if (filterGraph is null || plan.Arguments.Length <= MaxInlineArgumentLength)
		{
			await Run(plan.Arguments, plan.ExpectedDuration, outputPath, status, plan.Pipes, pipeSources, timelineDump).ConfigureAwait(false);

			return;
		}

		// Checked before writing the script so a cancelled job leaves no temp file behind.
		status.ThrowIfCancellationRequested();

		var scriptPath = Path.Combine(Path.GetTempPath(), $"oblaro-filter-{Guid.NewGuid():N}.txt");
		// UTF-8 without a byte-order mark, so the script's first token is read as filter text
		// rather than a BOM.
		await File.WriteAllTextAsync(scriptPath, filterGraph, new UTF8Encoding(false), status.CancellationToken).ConfigureAwait(false);

		try
		{
			await RunCore(plan.ArgumentsWithFilterScript(scriptPath), plan.ExpectedDuration, outputPath, status, plan.Pipes, pipeSources,
				new Attachments(timelineDump, filterGraph)).ConfigureAwait(false);
		}
		finally
		{
			// Deletion failure is only logged: the run's own exception, if any, must not be
			// replaced by a cleanup error.
			try { File.Delete(scriptPath); }
			catch (Exception ex) { Log.Warning($"Could not delete the filter script '{scriptPath}': {ex.Message}"); }
		}
	}

	/// <summary>
	/// Runs ffmpeg: <paramref name="arguments"/> are the job, prefixed with -progress and the quiet
	/// flags. ffmpeg runs in the system temp folder, so file: inputs resolve against it.
	/// </summary>
	public async Task Run(string arguments, TimeSpan? expectedDuration, string outputPath, IExecutionStatus status, IReadOnlyList<FFmpegPipe> pipes, IPipeSourceProvider pipeSources, string timelineDump = null)
	{
		await RunCore(arguments, expectedDuration, outputPath, status, pipes, pipeSources,
			new Attachments(timelineDump, null)).ConfigureAwait(false);
	}

	/// <inheritdoc cref="Run(string, TimeSpan?, string, IExecutionStatus, IReadOnlyList{FFmpegPipe}, IPipeSourceProvider, string)"/>
	private async Task RunCore(string arguments, TimeSpan? expectedDuration, string outputPath, IExecutionStatus status, IReadOnlyList<FFmpegPipe> pipes, IPipeSourceProvider pipeSources, Attachments attachments)
	{
		// Cancellation is honoured before anything is created, so no pipe server or process exists
		// to clean up.
		status.ThrowIfCancellationRequested();

		if (!File.Exists(_ffmpegExePath))
			throw Fail("Can't locate ffmpeg.", arguments, null, Array.Empty<string>(), attachments);

		// Checked before the servers are created, so a missing provider fails without opening any
		// pipe.
		if (pipes.Count > 0 && pipeSources is null)
			throw new ArgumentException("The plan has pipe inputs but no pipe source provider was supplied.", nameof(pipeSources));

		var startInfo = new ProcessStartInfo(_ffmpegExePath)
		{
			Arguments = "-nostdin -hide_banner -y -loglevel warning -progress pipe:1 " + arguments,
			CreateNoWindow = true,
			UseShellExecute = false,
			RedirectStandardInput = false,
			RedirectStandardOutput = true,
			RedirectStandardError = true,
			WorkingDirectory = Path.GetTempPath()
		};

		// The pipes exist and are listening before ffmpeg is born, so its own connect cannot race
		// the listener. The producers attach once ffmpeg is up.
		var servers = new List<FFmpegPipeServer>(pipes.Count);
		try
		{
			foreach (var pipe in pipes)
				servers.Add(FFmpegPipeServer.Create(pipe.PipeName));

			Log.Info($"Begin ffmpeg session. Arguments: '{arguments}'");
			if (attachments.FilterScript is { } script)
				Log.Info($"The session's filter graph, passed as a script file: '{script}'");

			var timer = Stopwatch.StartNew();

			using var ffmpeg = Process.Start(startInfo);
			if (ffmpeg is null)
				throw Fail("ffmpeg failed to start.", arguments, null, Array.Empty<string>(), attachments);

			// A cancelled job kills ffmpeg at once instead of waiting for it to finish; the
			// exception is raised after the exit is awaited.
			using var killOnCancel = status.CancellationToken.Register(() => TryKill(ffmpeg));
			using var pipeCancellation = CancellationTokenSource.CreateLinkedTokenSource(status.CancellationToken);

			var stderrTail = new Queue<string>();
			var liveness = new Liveness();
			// Both streams are read concurrently from the start; an unread redirected stream can
			// fill its buffer and block ffmpeg.
			var progressTask = ReadProgress(ffmpeg.StandardOutput, expectedDuration, status, liveness);
			var diagnosticsTask = ReadDiagnostics(ffmpeg.StandardError, stderrTail);

			var stalled = false;
			var stallBudget = _stallTimeout;
			using var watchdogCancellation = new CancellationTokenSource();
			var watchdogTask = Task.Run(async delegate ()
			{
				while (watchdogCancellation.IsCancellationRequested is false)
				{
					// Polls every 5 seconds, or every half of the stall timeout when that is
					// shorter, so a stall is caught within about 1.5x the budget. Example: a 60 s
					// budget polls every 5 s; a 4 s budget polls every 2 s.
					try { await Task.Delay(TimeSpan.FromSeconds(Math.Min(5, _stallTimeout.TotalSeconds / 2)), watchdogCancellation.Token).ConfigureAwait(false); }
					catch (OperationCanceledException) { break; }

					// Before the first line, the startup budget applies; after it, the stall
					// budget. The clock starts when Liveness is constructed, just after the
					// process started.
					var budget = liveness.HasProgress ? _stallTimeout : _startupTimeout;
					if (liveness.SinceLastProgress > budget)
					{
						// Set before killing so the exit that follows is reported as a stall
						// rather than as an exit-code failure.
						stalled = true;
						stallBudget = budget;
						TryKill(ffmpeg);

						return;
					}
				}
			});

			// Each pipe spends the session's life connecting and then driving its producer. ffmpeg
			// stalling must take the pipes down with it: a producer left writing into a pipe whose
			// reader is gone would outlive the job, so the cancellation is linked into every one.
			Exception pipeFailure = null;
			var pipeTasks = new List<Task>(pipes.Count);
			for (var index = 0; index < pipes.Count; index++)
			{
				var pipe = pipes[index];
				var server = servers[index];

				pipeTasks.Add(Task.Run(async delegate ()
				{
					try
					{
						using var stream = await server.ConnectAsync(pipeCancellation.Token).ConfigureAwait(false);
						await pipeSources.ProduceAsync(pipe.SourceKey, stream, pipeCancellation.Token).ConfigureAwait(false);
						await stream.FlushAsync(pipeCancellation.Token).ConfigureAwait(false);
					}
					catch (IOException ex) when (IsBrokenPipe(ex))
					{
						// The reader stopped taking this input: ffmpeg's graph does not consume
						// all of it (a -shortest race, or an overlay that never samples once its
						// main input has ended) and closed its end. Not a producer failure - the
						// job's own exit status says whether the graph succeeded.
					}
					catch (Exception ex) when (ex is not OperationCanceledException)
					{
						// Only the first producer failure is kept; later ones are usually
						// consequences of the kill it triggers.
						pipeFailure ??= ex;
						// Killing ffmpeg ends a job whose input can no longer be complete; the
						// pipe failure is then reported instead of the exit code.
						TryKill(ffmpeg);
					}
					finally
					{
						// Disconnect in every outcome so ffmpeg sees end of input on this pipe.
						server.Disconnect();
					}
				}));
			}

			// Not passed the cancellation token: the registration above kills the process, and
			// this still waits for the real exit so the readers can drain.
			await ffmpeg.WaitForExitAsync().ConfigureAwait(false);
			watchdogCancellation.Cancel();
			// ffmpeg has exited, so any pipe still waiting to connect never will: stop waiting.
			pipeCancellation.Cancel();
			// The readers end when ffmpeg's streams close; awaiting them ensures stderrTail is
			// complete before it is copied into any failure.
			await Task.WhenAll(progressTask, diagnosticsTask, watchdogTask).ConfigureAwait(false);

			// Cancellation here is expected once ffmpeg is gone; it is not a producer failure.
			try { await Task.WhenAll(pipeTasks).ConfigureAwait(false); }
			catch (OperationCanceledException) { }

			timer.Stop();
			var exitCode = ffmpeg.ExitCode;
			Log.Info($"End ffmpeg session after {timer.ElapsedMilliseconds / 1000f:N0} sec (exit {exitCode}).");

			// Cancellation outranks every other outcome, since the killed process's exit code and
			// missing output are a result of it.
			status.ThrowIfCancellationRequested();

			// Order matters: stall and pipe failure both kill ffmpeg, so they are checked before
			// the non-zero exit code they cause.
			if (stalled)
				throw Fail($"ffmpeg made no progress for {stallBudget.TotalSeconds:0} seconds and was stopped.", arguments, exitCode, stderrTail.ToArray(), attachments, FFmpegSessionFailure.Stalled);

			if (pipeFailure is not null)
				throw Fail($"A pipe producer failed: {pipeFailure.Message}", arguments, exitCode, stderrTail.ToArray(), attachments, FFmpegSessionFailure.PipeProducer);

			if (exitCode != 0)
				throw Fail($"ffmpeg exited with code {exitCode}.", arguments, exitCode, stderrTail.ToArray(), attachments);

			if (outputPath is not null)
			{
				var file = new FileInfo(outputPath);
				// An empty file counts as no output, even after exit code 0.
				if (!file.Exists || file.Length == 0)
					throw Fail("ffmpeg completed without producing output.", arguments, exitCode, stderrTail.ToArray(), attachments, FFmpegSessionFailure.NoOutput);
			}

			status.PercentComplete = 1f;
		}
		finally
		{
			// Servers are disposed even when ffmpeg failed to start or the watchdog killed it, so
			// no named pipe outlives the session.
			foreach (var server in servers)
				server.Dispose();
		}
	}

	private FFmpegSessionException Fail(string message, string arguments, int? exitCode, IReadOnlyList<string> stderrTail, Attachments attachments,
		FFmpegSessionFailure kind = FFmpegSessionFailure.Exit)
	{
		var timelineDump = attachments.TimelineDump;
		string diagnosticsPath = null;
		if (_diagnosticsFolder is not null)
		{
			try
			{
				Directory.CreateDirectory(_diagnosticsFolder);
				// A new GUID per file, so concurrent or repeated failures never overwrite each
				// other's diagnostics.
				diagnosticsPath = Path.Combine(_diagnosticsFolder, $"OpalSession-{Guid.NewGuid():N}.txt");

				var lines = new List<string>
				{
					"OblaRo video export (Opal) — ffmpeg session failed: " + message,
					"Exit code: " + (exitCode?.ToString() ?? "none"),
					"ffmpeg: " + _ffmpegExePath,
					string.Empty,
					"Arguments:",
					arguments,
					string.Empty
				};

				// The graph, when it was passed through the script file rather than inline.
				if (attachments.FilterScript is { } script)
				{
					lines.Add("Filter graph (the content of the -filter_complex_script file):");
					lines.Add(script);
					lines.Add(string.Empty);
				}

				lines.Add($"stderr (last {stderrTail.Count} lines):");
				lines.AddRange(stderrTail);

				// The composed timeline, when there is one.
				if (timelineDump is not null)
				{
					lines.Add(string.Empty);
					lines.Add("Timeline:");
					lines.Add(timelineDump);
				}

				File.WriteAllLines(diagnosticsPath, lines);
			}
			catch (Exception ex)
			{
				Log.Warning($"Could not write the ffmpeg session diagnostics: {ex.Message}");
				// Writing diagnostics must never hide the real failure; the exception is still
				// built, just without a diagnostics path.
				diagnosticsPath = null;
			}
		}

		return new FFmpegSessionException(message, arguments, exitCode, stderrTail, diagnosticsPath)
		{
			Kind = kind
		};
	}

	/// <summary>
	/// Reads ffmpeg's progress until the pipe closes. With -progress pipe:1, ffmpeg emits blocks of
	/// key=value lines ending in progress=continue or progress=end; only the time lines are used.
	/// </summary>
	private static async Task ReadProgress(StreamReader stdout, TimeSpan? expectedDuration, IExecutionStatus status, Liveness liveness)
	{
		while (await stdout.ReadLineAsync().ConfigureAwait(false) is { } line)
		{
			// Any line from ffmpeg counts as life: only silence is a stall.
			liveness.Touch();

			// Without a positive expected duration no percentage can be computed, but each line
			// still counts as life above.
			if (expectedDuration.HasValue is false || expectedDuration.Value.TotalSeconds <= 0)
				continue;

			// out_time_us is the current output time, in microseconds.
			if (line.StartsWith("out_time_us=", StringComparison.Ordinal) && long.TryParse(line.AsSpan("out_time_us=".Length), out var us))
			{
				var seconds = us / 1_000_000.0;
				// Clamped because out_time can run past the estimate. Example: 45,000,000 us
				// against a 90 s duration gives 0.5.
				status.PercentComplete = (float)Math.Clamp(seconds / expectedDuration.Value.TotalSeconds, 0, 1);
			}
		}
	}

	private static async Task ReadDiagnostics(StreamReader stderr, Queue<string> tail)
	{
		while (await stderr.ReadLineAsync().ConfigureAwait(false) is { } line)
		{
			// Blank lines are dropped so they do not crowd real messages out of the 120-line tail.
			if (line.Length is 0)
				continue;

			tail.Enqueue(line);
			// Keeps only the newest 120 lines; the exception message shows the last 4 of them.
			while (tail.Count > StderrTailLines)
				tail.Dequeue();
		}
	}

	private static void TryKill(Process process)
	{
		// Kills the whole tree; a failure here (already exited, or not yet started) is ignored
		// since the session is ending either way.
		try { process.Kill(entireProcessTree: true); }
		catch { }
	}

	/// <summary>
	/// When ffmpeg last made any sign of life. Touched from the progress reader - ffmpeg writes
	/// -progress blocks continuously while it runs, so silence means a stall - and read by the
	/// watchdog.
	/// </summary>
	private sealed class Liveness
	{
		private long _lastProgress = Stopwatch.GetTimestamp();

		/// <summary>False until ffmpeg has spoken once: that is the startup budget's clock.</summary>
		private int _progressed;
		public bool HasProgress => Volatile.Read(ref _progressed) is not 0;

		public void Touch()
		{
			Volatile.Write(ref _lastProgress, Stopwatch.GetTimestamp());
			// Written after the timestamp, so a watchdog that sees HasProgress also sees a recent
			// time and does not judge the stall budget against the construction time.
			Volatile.Write(ref _progressed, 1);
		}

		public TimeSpan SinceLastProgress => Stopwatch.GetElapsedTime(Volatile.Read(ref _lastProgress));
	}
}
