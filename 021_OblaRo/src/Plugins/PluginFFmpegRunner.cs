using System.Diagnostics;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using OblaRo.Data;
using OblaRo.IO;
using OblaRo.Media;
using OblaRo.Models;
using OblaRo.Services;

namespace OblaRo.Plugins;

#region PluginFFmpegRunner

/// <summary>
/// Registered as a singleton, so it keeps no per-run state; everything a run needs lives in locals
/// of Run.
/// </summary>
[ServiceRegistration(CreationPolicy.Singleton, typeof(IPluginFFmpegRunner))]
public class PluginFFmpegRunner : IPluginFFmpegRunner
{
    /// <summary>
    /// The wall-clock cap for one run; a run still going at ten minutes is killed and its output
    /// deleted.
    /// </summary>
    public static readonly TimeSpan Timeout = TimeSpan.FromMinutes(10);

    private readonly ICaseProvider _caseProvider;
    private readonly Lazy<IMediaContext> _mediaContext;
    private readonly IPaths _paths;
    private readonly IFileManager _fileManager;

    public PluginFFmpegRunner(ICaseProvider caseProvider, Lazy<IMediaContext> mediaContext, IPaths paths, IFileManager fileManager)
    {
        _caseProvider = caseProvider;
        _mediaContext = mediaContext;
        _paths = paths;
        _fileManager = fileManager;
    }

    // Reads one progress frame out of ffmpeg's stats stream.
    private static readonly Regex ProgressTime = new(@"time=\s*(\d+):(\d+):(\d+(?:\.\d+)?)", RegexOptions.Compiled);

    /// <summary>
    /// Validates the agent's arguments and the output filename before anything is resolved or
    /// launched, so a rejected call never opens the case or starts a process.
    /// </summary>
    public PluginFFmpegResult Run(string inputIdOrBarcode, IReadOnlyList<string> arguments, string outputPath, Action<double, string> progress, CancellationToken cancellationToken)
    {
        PluginFFmpegArguments.Validate(arguments);
        PluginFFmpegArguments.ValidateOutputFilename(Path.GetFileName(outputPath));

        // 1. Resolve the input before the binary is looked up.
        var input = ResolveInput(inputIdOrBarcode);

        var ffmpeg = FFmpegPath();

        // 2. A structured launch: an argument list is passed as an array of arguments, so nothing in
        //    metadata, filename or an agent-authored argument can become extra switches.
        var inv = CultureInfo.InvariantCulture;
        var startInfo = new ProcessStartInfo
        {
            FileName = ffmpeg,
            CreateNoWindow = true,
            UseShellExecute = false,
            RedirectStandardInput = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            WindowStyle = ProcessWindowStyle.Hidden,
            // Ephemeral under the temp folder and removed after the run.
            WorkingDirectory = Directory.CreateTempSubdirectory("oblaro-ffmpeg-").FullName,
        };

        // The argument list as run, with the input and output paths replaced by placeholders.
        var shown = new List<string>();
        void Add(string argument, string placeholder = null)
        {
            startInfo.ArgumentList.Add(argument);
            shown.Add(placeholder ?? argument);
        }

        Add("-nostdin");
        Add("-hide_banner");
        Add("-y");
        Add("-loglevel");
        Add("error");
        Add("-stats");

        // Trimming only applies when ResolveInput found a limit; -ss and -t go before -i so they
        // apply to the input rather than the output.
        if(input.StartSeconds is { } start)
        {
            Add("-ss");
            // Invariant culture keeps a decimal point whatever the machine's locale, e.g. 12.5
            // gives "12.5" and 3.25 gives "3.25".
            Add(start.ToString("0.###", inv));
            Add("-t");
            Add(input.DurationSeconds.ToString("0.###", inv));
        }

        Add("-i");
        // The placeholder keeps real paths out of the command text returned to the caller.
        Add(input.Path, "<input>");
        foreach(var argument in arguments)
            Add(argument);
        Add(outputPath, "<output>");

        // Only for display: an argument with a space is quoted, e.g. [-vf, "scale=640:-1 ,x"]
        // shows as -vf "scale=640:-1 ,x".
        var command = "ffmpeg " + string.Join(" ", shown.Select(a => a.Contains(' ') ? "\"" + a + "\"" : a));

        // 3. Run with a timeout, reporting progress from ffmpeg's stats stream.
        var log = new StringBuilder();
        var stopwatch = Stopwatch.StartNew();

        using var process = new Process { StartInfo = startInfo };
        process.ErrorDataReceived += (_, e) =>
        {
            var line = e.Data;
            if(line is null) return;

            // ffmpeg rewrites its stats line with carriage returns, so one read can carry several.
            foreach(var segment in line.Split('\r', StringSplitOptions.RemoveEmptyEntries))
            {
                var match = ProgressTime.Match(segment);
                if(match is { Success: true })
                {
                    // For time=00:01:30.50 this gives 0*3600 + 1*60 + 30.5 = 90.5 seconds.
                    var seconds = int.Parse(match.Groups[1].Value, inv) * 3600
                                + int.Parse(match.Groups[2].Value, inv) * 60
                                + double.Parse(match.Groups[3].Value, inv);
                    // Capped at 0.99 so only a successful exit reports 1; with a duration of 0 the
                    // fraction stays 0 and nothing divides by zero.
                    var fraction = input.DurationSeconds > 0 ? Math.Min(0.99, seconds / input.DurationSeconds) : 0;
                    progress?.Invoke(fraction, $"ffmpeg {TimeSpan.FromSeconds(seconds):hh\\:mm\\:ss}");
                    continue;
                }

                // The handler runs on a reader thread, so appends to the log are locked.
                lock(log) log.AppendLine(segment.Trim());
            }
        };

        process.Start();
        process.BeginErrorReadLine();
        // Stdout is drained even though it is unused, so a full pipe cannot stall ffmpeg.
        var stdout = process.StandardOutput.ReadToEndAsync();

        using var timeoutSource = new CancellationTokenSource(Timeout);
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, timeoutSource.Token);

        try
        {
            // Ends on either the caller's cancellation or the timeout; the two are told apart in
            // the catch by checking the timeout source.
            process.WaitForExitAsync(linked.Token).GetAwaiter().GetResult();
        }
        catch(OperationCanceledException)
        {
            // Kills the whole tree and ignores a failure, e.g. when the process has already
            // exited.
            try { process.Kill(entireProcessTree: true); } catch { }
            TryDelete(outputPath);
            throw new InvalidOperationException(timeoutSource.IsCancellationRequested
                ? $"ffmpeg was stopped after {Timeout.TotalMinutes:0} minutes."
                : "ffmpeg was cancelled.");
        }

        // Wait once more so the redirected error stream has delivered its last lines before the log is read.
        process.WaitForExit();
        stdout.GetAwaiter().GetResult();
        TryDelete(startInfo.WorkingDirectory, directory: true);

        var message = log.ToString().Trim();

        if(process.ExitCode != 0)
        {
            TryDelete(outputPath);

            // Only the last four lines go into the message, joined with " | ", to keep the error
            // short.
            var lastLines = string.Join(" | ", message.Split('\n').TakeLast(4).Select(l => l.Trim()));
            throw new InvalidOperationException($"ffmpeg exited with code {process.ExitCode}: {lastLines}");
        }

        // A null message marks completion, as opposed to the timestamped messages sent while
        // running.
        progress?.Invoke(1, null);

        return new PluginFFmpegResult(outputPath, stopwatch.Elapsed.TotalSeconds, message, command);
    }

    /// <summary>
    /// The file to run ffmpeg against, with the segment's start and duration when it is trimmed.
    /// </summary>
    private sealed record Input(string Path, double? StartSeconds, double DurationSeconds);

    private Input ResolveInput(string idOrBarcode)
    {
        // TryHold keeps the case open until the using block disposes the context.
        if(!_caseProvider.TryHold(out var caseContext))
            throw new InvalidOperationException("No case is open.");

        using(caseContext)
        {
            // The async repository work is run on the thread pool and waited on synchronously, so
            // Run stays synchronous.
            return Task.Run(async () =>
            {
                using var repo = await caseContext.Repository.OpenRead(RepositoryOpenOptions.Speculative);

                var record = await PluginRecordResolver.Require(repo, idOrBarcode);
                var segment = await PluginRecordResolver.ResolveMediaFile(repo, record) as ISegmentRecord
                              ?? throw new InvalidOperationException(
                                  $"'{record.Barcode}' is {PluginRecordResolver.Describe(record.MediaType)} — ffmpeg runs over a segment, a clip or a designation.");

                if(!segment.TryFindExistingMediaPath(out var path))
                    throw new InvalidOperationException($"No media file exists for '{segment.Barcode}'.");

                path = _mediaContext.Value.FileManager.PreparePath(path);

                // A record with a limit plays between a start and a stop, so the run takes only that range.
                if(record is IHasLimit { Limit: Limit limit } && record is not IL2Media)
                    return new Input(path, limit.Start, Math.Max(0, limit.Stop - limit.Start));

                return new Input(path, null, segment?.Duration.TotalSeconds ?? 0);
            }).GetAwaiter().GetResult();
        }
    }

    private string FFmpegPath()
    {
        // Touches the encoder setting so the media context and its settings are loaded before the
        // path is resolved.
        _ = _mediaContext.Value.AppSettings.Audiovisuals.Encoder;

        var configured = _paths.GetExecutablePath("ffmpeg", "ffmpeg");
        configured = _fileManager.PreparePath(configured, PathPrepareFlags.AllowRecoverPathVariable);

        if(!File.Exists(configured))
            throw new InvalidOperationException("ffmpeg was not found in this installation.");

        return configured;
    }

    /// <summary>
    /// Best effort: a failure to delete is ignored.
    /// </summary>
    private static void TryDelete(string path, bool directory = false)
    {
        try
        {
            if(directory) Directory.Delete(path, recursive: true);
            else if(File.Exists(path)) File.Delete(path);
        }
        catch { }
    }
}

#endregion
