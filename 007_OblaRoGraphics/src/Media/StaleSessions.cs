/*
 * Holds stale session items, each pairing a registry lease key and entry with a prepared path and
 * readiness flag, and checks membership by session.
 */
namespace OblaRo.Graphics.Media;

public sealed class StaleSessions
{
    internal StaleSessions(IReadOnlyList<Item> items)
    {
        Items = items;
    }

    internal IReadOnlyList<Item> Items { get; }

    public int Count => Items.Count;

    public bool Contains(IMediaSession session)
    {
        foreach (var item in Items)
        {
            // Reference comparison: an equal but distinct session object is not found.
            if (ReferenceEquals(item.Entry.Session, session))
            {
                return true;
            }
        }

        return false;
    }

    public static StaleSessions None { get; } = new([]);

    internal sealed record Item(
        SessionRegistry.SessionLeaseAcquisitionKey Key,
        SessionEntry Entry,
        string PreparedPath,
        bool IsReady
    );
}
