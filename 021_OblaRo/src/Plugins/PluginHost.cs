using OblaRo.IO;

namespace OblaRo.Plugins;

#region PluginSessionSpec

/// <summary>
/// Everything a caller decides for a session - the agent's capability envelope, and the guards a runaway
/// evaluation needs.
/// </summary>
public sealed record PluginSessionSpec
{
    /// <summary>
    /// Passed on as is; a null spec leaves permissions null as well.
    /// </summary>
    public IReadOnlySet<string> Permissions { get; init; }

    public TimeSpan? EvaluationTimeout { get; init; }

    public CancellationToken CancellationToken { get; init; }

    /// <summary>
    /// Receives progress for a `ffmpeg()` the script runs, so a console frontend can move a progress bar
    /// as a pipeline extension does.
    /// </summary>
    public Action<double, string> ProgressSink { get; init; }

    /// <summary>
    /// The plugin's kind — `Pipeline` exposes the pipeline-only host surface, `Report` keeps it back.
    /// </summary>
    public ExtensionKind Kind { get; init; } = ExtensionKind.Report;

    /// <summary>
    /// Caps the rows a report returns so a session stays small — `null` (default) lets the kind choose.
    /// </summary>
    public int? ResultLimit { get; init; }

    /// <summary>
    /// Omit the per-row diagnostic metadata from a report's columns/rows.
    /// </summary>
    public bool CompactResults { get; init; }
}

#endregion

#region PluginHost

/// <summary>
/// The cataloguing surface the library offers a caller that extends it - a plugin, or any other program
/// embedding the library as a dependency.
/// </summary>
[ServiceRegistration(CreationPolicy.Singleton, typeof(IPluginHost))]
public class PluginHost : IPluginHost
{
    private readonly IPluginDataReader _dataReader;
    private readonly IPaths _paths;
    private readonly IFileManager _fileManager;
    private readonly IPluginMediaReader _mediaReader;
    private readonly IPluginOutputFolders _outputFolders;
    private readonly IPluginFFmpegRunner _ffmpeg;
    /// <summary>
    /// A factory rather than an instance, so imaging is only built when a session asks for it.
    /// </summary>
    private readonly Func<IPluginImaging> _imaging;

    /// <summary>
    /// The output folders, ffmpeg runner and imaging are optional services the host takes when offered,
    /// so a library consumer wires just what it uses.
    /// </summary>
    public PluginHost(IPluginDataReader dataReader, IPluginMediaReader mediaReader, IPaths paths, IFileManager fileManager, IPluginOutputFolders outputFolders = null, IPluginFFmpegRunner ffmpeg = null, Func<IPluginImaging> imaging = null)
    {
        _dataReader = dataReader;
        _mediaReader = mediaReader;
        _paths = paths;
        _fileManager = fileManager;
        _outputFolders = outputFolders;
        _ffmpeg = ffmpeg;
        _imaging = imaging;
    }

    /// <summary>
    /// Opens one agent session.
    /// </summary>
    /// <param name="consoleSink">Receives each `console.log()` line as it is emitted, for live display.</param>
    /// <param name="spec">The session's guardrails - permissions, timeout, cancellation and progress.</param>
    public PluginSession CreateSession(Action<PluginConsoleLevel, string> consoleSink, PluginSessionSpec spec = null)
    {
        // The same cancellation token reaches both the bridge and the session, so one cancel stops
        // host calls and the evaluation together.
        var host = new PluginHostBridge(
            _dataReader, _paths, _fileManager,
            spec?.Permissions, spec?.ProgressSink, _mediaReader, _outputFolders,
            spec?.Kind ?? ExtensionKind.Report, _ffmpeg, _imaging, spec?.CancellationToken ?? default);

        var console = new PluginConsole(consoleSink);
        var session = new PluginSession(
            host, console,
            spec?.EvaluationTimeout, spec?.CancellationToken ?? default,
            spec?.ResultLimit, spec?.CompactResults ?? false);

        return session;
    }
}

#endregion
