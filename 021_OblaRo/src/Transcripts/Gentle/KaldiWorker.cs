/*
 * Starts one external worker process and drives it with newline-terminated text commands on
 * standard input. Raw 16-bit audio bytes are written straight after a push-chunk header, and
 * replies are read line by line from standard output. Standard error is read asynchronously: every
 * non-empty line goes to the optional logger, and a line starting with FATAL: is kept as Error.
 * When a synchronous call meets a broken or closed stream, the worker is marked faulted, and
 * PushChunk, HclgReset and GetFinal then throw at once. A usual cycle is several PushChunk calls,
 * then GetFinal, which sends reset itself; Stop or Dispose ends the process.
 */
using System.Diagnostics;
using System.Globalization;
using System.Text;
using OblaRo.IO;

namespace OblaRo.Transcripts.Gentle;

/// <summary>
/// Managed driver for an external Kaldi worker process that speaks a
/// line-based protocol over standard input and output.
/// </summary>
public sealed class KaldiWorker : IKaldiWorker
{
    /// <summary>
    /// Workers default to one BLAS thread each; running several workers
    /// together would otherwise oversubscribe the machine.
    /// </summary>
    public const int DefaultBlasThreadCount = 1;

    private readonly Process _proc;
    private readonly StreamWriter _stdin;
    private readonly StreamReader _stdout;
    private readonly int _processId;
    /// <summary>
    /// These flags and _error are written from process event threads and Stop, and read by callers,
    /// hence volatile.
    /// </summary>
    private volatile bool _finished;
    private volatile bool _faulted;
    private int _exitCode;
    private volatile string? _error;
    private ILineSink? _kaldiLogger;

    public string    ExecutablePath { get; }
    public int       ProcessId      => _processId;
    public bool      IsRunning      => !_finished && !ProcessHasExited();
    public bool      HasError       => _error is not null;
    public string?   Error          => _error;
    /// <summary>
    /// Unlike IsRunning, this also turns true once the worker is faulted. A process whose handle
    /// can no longer be queried counts as exited.
    /// </summary>
    public bool      HasExited      => _finished || _faulted || ProcessHasExited();
    public int       ExitCode       => _exitCode;

    public KaldiWorker(
        string? nnetDir,
        string? hclgPath,
        string exePath,
        ILineSink? kaldiLogger,
        int blasThreadCount = DefaultBlasThreadCount)
    {
        ExecutablePath = exePath;

        // A non-empty HCLG path must name an existing file, and this is checked before any process
        // is started.
        if (!string.IsNullOrEmpty(hclgPath) && !File.Exists(hclgPath))
            Guard.ThrowUnexpected();

        var proc = new ProcessStartInfo
        {
            FileName               = ExecutablePath,
            UseShellExecute        = false,
            RedirectStandardInput  = true,
            RedirectStandardOutput = true,
            RedirectStandardError  = true,
            CreateNoWindow         = true,
            WorkingDirectory       = Path.GetDirectoryName(exePath)!,
            StandardOutputEncoding = Encoding.UTF8,
        };

        // Arguments are positional: nnetDir first, then hclgPath. hclgPath is passed only together
        // with nnetDir, and with no nnetDir the worker gets no arguments.
        if (!string.IsNullOrEmpty(nnetDir))
        {
            proc.ArgumentList.Add(nnetDir);
            if (!string.IsNullOrEmpty(hclgPath))
                proc.ArgumentList.Add(hclgPath);
        }

        // A count of zero or less leaves whatever thread settings the process inherits. A count of
        // 1 sets both variables to "1".
        if (blasThreadCount > 0)
        {
            string value = blasThreadCount.ToString(CultureInfo.InvariantCulture);
            proc.Environment["OPENBLAS_NUM_THREADS"] = value;
            proc.Environment["VECLIB_MAXIMUM_THREADS"] = value;
        }

        _kaldiLogger = kaldiLogger;
        // EnableRaisingEvents must be set before Start for the Exited handler to fire.
        _proc = new Process { StartInfo = proc, EnableRaisingEvents = true };
        if (!_proc.Start())
            throw new InvalidOperationException("Failed to start Kaldi process.");
        _processId = _proc.Id;

        _proc.Exited             += _proc_Exited;
        _proc.ErrorDataReceived  += _proc_ErrorDataReceived;
        // From here, stderr lines arrive on another thread through _proc_ErrorDataReceived.
        _proc.BeginErrorReadLine();

        // Wrapping the base stream with leaveOpen lets PushChunk write raw audio bytes to the same
        // stream between text commands. The encoding without a BOM keeps stray bytes off the first
        // command.
        _stdin  = new StreamWriter(_proc.StandardInput.BaseStream,
                                   new UTF8Encoding(false), 1024, leaveOpen: true)
                  { AutoFlush = true };
        _stdout = _proc.StandardOutput;
    }

    private void _proc_Exited(object? sender, EventArgs e)
    {
        // If the exit code cannot be read yet, _exitCode keeps its previous value, initially 0.
        try { _exitCode = _proc.ExitCode; } catch (InvalidOperationException) { /* not available yet */ }
    }

    private void _proc_ErrorDataReceived(object sender, DataReceivedEventArgs e)
    {
        string? line = e.Data;
        if (line is { Length: > 0 })
        {
            // A later FATAL line replaces an earlier one, so Error holds the last one seen.
            if (line.StartsWith("FATAL:", StringComparison.Ordinal))
                _error = line;

            _kaldiLogger?.AppendLine($"[kaldi stderr] ({_processId}): {e.Data}");
        }
    }

    private bool ProcessHasExited()
    {
        try { return _proc.HasExited; }
        catch (InvalidOperationException) { return true; }
    }

    /// <summary>
    /// Sets _faulted and returns the exception rather than throwing it, so callers can use it in
    /// throw expressions.
    /// </summary>
    private KaldiWorkerFaultedException CreateFaultedException(
        string context,
        Exception? inner)
    {
        _faulted = true;

        int? exitCode = null;
        try
        {
            // Waits at most two seconds and skips waiting once Stop has run. If the process is
            // still alive after that, exitCode stays null.
            if (!_finished && _proc.WaitForExit(2000))
            {
                // The timed overload does not guarantee that standard error
                // has been drained. Flush it before copying _error.
                _proc.WaitForExit();
                exitCode = _proc.ExitCode;
            }
        }
        catch (InvalidOperationException) { /* process handle not available */ }
        catch (SystemException) { /* process exited between checks */ }

        // Stderr text wins over the exit code. For example, exit code 1 in push-chunk without a
        // FATAL line gives "worker process exited unexpectedly during push-chunk (exit code
        // 0x00000001)".
        string message = _error ??
            (exitCode is { } code
                ? $"worker process exited unexpectedly {context} (exit code 0x{code:X8})"
                : $"worker process stopped responding {context}");
        return new KaldiWorkerFaultedException(message, _processId, exitCode, inner);
    }

    /// <summary>
    /// Each command is one line, flushed at once so the worker sees it before a reply is awaited.
    /// </summary>
    private void Cmd(string command)
    {
        _stdin.Write(command);
        _stdin.Write('\n');
        _stdin.Flush();
    }

    // -- Synchronous protocol --

    public bool PushChunk(ReadOnlySpan<byte> buffer)
    {
        if (_faulted)
            throw CreateFaultedException("before push-chunk", null);

        string? response;
        try
        {
            Cmd("push-chunk");
            // The count sent is bytes divided by two; for example, a 3200-byte buffer sends
            // "1600".
            int wordCount = buffer.Length / sizeof(short);
            Cmd(wordCount.ToString(CultureInfo.InvariantCulture));
            // The audio goes past the text writer, so AutoFlush on _stdin has already pushed the
            // two header lines ahead of it.
            _proc.StandardInput.BaseStream.Write(buffer);
            _proc.StandardInput.BaseStream.Flush();
            response = _stdout.ReadLine();
        }
        catch (Exception ex) when (ex is IOException or ObjectDisposedException)
        {
            throw CreateFaultedException("during push-chunk", ex);
        }

        if (response is null)
            throw CreateFaultedException("during push-chunk", null);

        // Any reply other than "ok" after trimming returns false. A null reply means stdout
        // closed, and is treated as a fault.
        return string.Equals(response.Trim(), "ok", StringComparison.Ordinal);
    }

    public void HclgReset(string hclgPath)
    {
        if (_faulted)
            throw CreateFaultedException("before hclg-reset", null);

        try
        {
            Cmd("hclg-reset");
            Cmd(hclgPath);
        }
        catch (Exception ex) when (ex is IOException or ObjectDisposedException)
        {
            throw CreateFaultedException("during hclg-reset", ex);
        }
    }

    public List<TranscribedWord> GetFinal(bool includeScore = false)
    {
        if (_faulted)
            throw CreateFaultedException("before get-final", null);

        var output = new List<TranscribedWord>();
        // The scored variant adds a fourth field per word line that becomes ConfidenceScore.
        string cmd = includeScore ? "get-final-scored" : "get-final";
        try
        {
            Cmd(cmd);
            while (true)
            {
                string line = _stdout.ReadLine()
                    ?? throw CreateFaultedException("while reading final output", null);
                // Lines are read until one starts with "done". Lines starting with neither "word"
                // nor "phone" are skipped.
                if (line.StartsWith("done", StringComparison.Ordinal)) break;

                if (line.StartsWith("word", StringComparison.Ordinal))
                {
                    // Fields are split on " / ", and each field's value follows ": ". For example,
                    // "word: hi / start: 1.5 / duration: 0.25" gives text "hi" and a range from
                    // 1.5 s to 1.75 s.
                    var p = line.Split(ResponseDelimiter, StringSplitOptions.None);
                    TimeSpan start = TimeSpan.FromSeconds(ParseDouble(AfterColon(p[1])));
                    TimeSpan duration = TimeSpan.FromSeconds(ParseDouble(AfterColon(p[2])));
                    output.Add(new TranscribedWord
                    {
                        TranscriptText       = AfterColon(p[0]),
                        TranscriptTimeRange  = new TimeRange(start, start + duration),
                        ConfidenceScore      = includeScore
                            ? (float)ParseDouble(AfterColon(p[3]))
                            : null,
                    });
                }
                else if (line.StartsWith("phone", StringComparison.Ordinal))
                {
                    // Phones attach to the most recently read word, so one arriving before any
                    // word is rejected.
                    if (output.Count == 0)
                        throw new InvalidDataException("Received phone before any word.");
                    var p = line.Split(ResponseDelimiter, StringSplitOptions.None);
                    output[^1].Phones.Add(new TranscribedPhone
                    {
                        Phone    = AfterColon(p[0]),
                        Duration = ParseDouble(AfterColon(p[1])),
                    });
                }
            }
            // After a complete result, the worker is reset for the next utterance. Parse errors
            // such as FormatException are not turned into faults and skip this reset.
            Reset();
        }
        catch (Exception ex) when (ex is IOException or ObjectDisposedException)
        {
            throw CreateFaultedException("during get-final", ex);
        }

        return output;

        static string AfterColon(string m)
        {
            int index = m.IndexOf(": ", StringComparison.Ordinal);
            // If a field has no ": ", the whole field is returned unchanged.
            return index < 0 ? m : m[(index + 2)..];
        }

        // Invariant culture makes "0.25" parse the same on every system locale.
        static double ParseDouble(string p) =>
            double.Parse(p, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Reset sends the command without reading any reply and without checking _faulted.
    /// </summary>
    public void Reset() => Cmd("reset");

    /// <summary>
    /// Stop runs once, guarded by _finished. Each cleanup step sits in its own try, so a failure in
    /// one does not skip the rest.
    /// </summary>
    public void Stop()
    {
        if (_finished) return;
        _finished = true;

        // The handler is detached first so no more stderr lines reach the logger or _error during
        // shutdown.
        _proc.ErrorDataReceived -= _proc_ErrorDataReceived;
        try { Cmd("stop"); } catch { }
        try { _stdin.Dispose(); } catch { }
        try { _stdout.Dispose(); } catch { }
        try
        {
            // The worker gets two seconds to exit after "stop", and otherwise it is killed
            // together with its child processes.
            if (!_proc.HasExited && !_proc.WaitForExit(2000))
                _proc.Kill(entireProcessTree: true);
        }
        catch { }
        finally { try { _proc.Dispose(); } catch { } }
    }

    public void Dispose()
    {
        Stop();
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// The finalizer runs the same shutdown if Dispose was never called, and Dispose suppresses it.
    /// </summary>
    ~KaldiWorker() => Stop();

    // -- Asynchronous protocol --

    async Task CmdAsync(string command, CancellationToken ct)
    {
        await _stdin.WriteAsync(command.AsMemory(), ct);
        await _stdin.WriteAsync("\n".AsMemory(), ct);
        await _stdin.FlushAsync(ct);
    }

    /// <summary>
    /// Unlike PushChunk, the async form does not check _faulted or wrap stream errors, and a closed
    /// stdout returns false instead of throwing.
    /// </summary>
    public async Task<bool> PushChunkAsync(ReadOnlyMemory<byte> buffer, CancellationToken ct = default)
    {
        await CmdAsync("push-chunk", ct);
        int wordCount = buffer.Length / sizeof(short);
        await CmdAsync(wordCount.ToString(CultureInfo.InvariantCulture), ct);
        await _proc.StandardInput.BaseStream.WriteAsync(buffer, ct);
        await _proc.StandardInput.BaseStream.FlushAsync(ct);
        string? r = await _stdout.ReadLineAsync(ct);
        return r is not null && string.Equals(r.Trim(), "ok", StringComparison.Ordinal);
    }

    public Task ResetAsync(CancellationToken ct = default) => CmdAsync("reset", ct);

    public async Task StopAsync(CancellationToken ct = default)
    {
        if (_finished) return;
        _finished = true;

        try { await CmdAsync("stop", ct); } catch { }
        try { await _stdin.FlushAsync(ct); } catch { }
        try { _stdin.Dispose(); } catch { }
        try { _stdout.Dispose(); } catch { }
        try
        {
            if (!_proc.HasExited)
            {
                // The blocking timed wait runs on the thread pool so the caller's thread is not
                // held for up to two seconds.
                await Task.Run(() => _proc.WaitForExit(2000), ct);
                if (!_proc.HasExited) _proc.Kill(entireProcessTree: true);
            }
        }
        catch { }
        finally { try { _proc.Dispose(); } catch { } }
    }

    /// <summary>
    /// This is the separator between the fields of word and phone lines in GetFinal.
    /// </summary>
    private static readonly string[] ResponseDelimiter = [" / "];
}
