namespace OblaRo.Plugins;

/// <summary>
/// The result of evaluating a script in a <see cref="PluginSession"/>: the formatted
/// completion value (or the message) and how long it took.
/// </summary>
public sealed record PluginEvaluation(bool IsError, string Output, TimeSpan Elapsed);
