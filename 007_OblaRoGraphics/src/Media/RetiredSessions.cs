/*
 * Holds session entries, gathers the non-null players of playback sessions once at construction,
 * and hands the entries to the registry for disposal.
 */
namespace OblaRo.Graphics.Media;

public sealed class RetiredSessions
{
    private readonly IReadOnlyList<SessionEntry> _entries;

    internal RetiredSessions(IReadOnlyList<SessionEntry> entries)
    {
        _entries = entries;
        var players = new List<IAudiovisualSessionPlayer>();
        foreach (var entry in entries)
        {
            // Entries of other session kinds yield no player but still count and are still
            // disposed.
            if (entry.Session is PlaybackSession { Player: { } player })
            {
                players.Add(player);
            }
        }

        Players = players;
    }

    public int Count => _entries.Count;

    public IReadOnlyList<IAudiovisualSessionPlayer> Players { get; }

    public Task DisposeSessions()
    {
        return SessionRegistry.DisposeEntries(_entries);
    }

    public static RetiredSessions None { get; } = new([]);
}
