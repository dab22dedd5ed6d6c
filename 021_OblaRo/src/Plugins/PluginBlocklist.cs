namespace OblaRo.Plugins;

/// <summary>
/// Plugins withdrawn from use, by ID and, where given, version. An entry without versions
/// blocks every version of its plugin.
/// </summary>
public sealed record PluginBlocklist(IReadOnlyList<PluginBlocklist.Entry> Entries)
{
    public static PluginBlocklist Empty { get; } = new([]);

    /// <param name="Id">The plugin ID, matched without regard to case.</param>
    /// <param name="Versions">The blocked versions; none blocks them all.</param>
    /// <param name="Reason">Why it was blocked, as the user is told.</param>
    public sealed record Entry(string Id, IReadOnlyList<string>? Versions, string? Reason);

    /// <summary>
    /// Why the plugin is blocked, or null when it is not.
    /// </summary>
    public string? GetBlockReason(string? id, string? version)
    {
        foreach (var entry in Entries)
        {
            if (!string.Equals(entry.Id, id, StringComparison.OrdinalIgnoreCase))
                continue;
            if (entry.Versions is { Count: > 0 } versions
                && !versions.Any(v => string.Equals(v, version, StringComparison.OrdinalIgnoreCase)))
                continue;
            return string.IsNullOrWhiteSpace(entry.Reason) ? "This extension has been withdrawn." : entry.Reason;
        }

        return null;
    }
}
