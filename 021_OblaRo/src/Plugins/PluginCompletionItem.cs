namespace OblaRo.Plugins;

/// <summary>
/// One completion candidate: the identifier, what kind of thing it names, and its API
/// description when it has one.
/// </summary>
public sealed record PluginCompletionItem(string Text, PluginCompletionKind Kind, string? Description);
