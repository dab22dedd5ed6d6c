namespace OblaRo.Plugins;

/// <summary>
/// The run's <c>console</c> — what a script's <c>console.log</c> et al. land
/// on. Host objects are camelCase by convention, which is why this is the
/// spelling script authors know from every JavaScript environment.
/// </summary>
public sealed class PluginConsole
{
    private readonly Action<PluginConsoleLevel, string> _sink;

    public PluginConsole(Action<PluginConsoleLevel, string> sink) => _sink = sink;

    /// <summary>
    /// log and info share a level, so the sink can't tell them apart.
    /// </summary>
    public void log(params object?[]? args) => Write(PluginConsoleLevel.Info, args);
    public void info(params object?[]? args) => Write(PluginConsoleLevel.Info, args);
    public void warn(params object?[]? args) => Write(PluginConsoleLevel.Warning, args);
    public void error(params object?[]? args) => Write(PluginConsoleLevel.Error, args);

    /// <summary>
    /// All arguments are formatted into one string before the sink sees them; a null args array is
    /// passed on to the formatter as it is.
    /// </summary>
    private void Write(PluginConsoleLevel level, object?[]? args) =>
        _sink(level, PluginValueFormatter.FormatArgs(args));
}
