namespace OblaRo.Graphics.Media;

/// <summary>
/// A claim on a retained session. While any lease is held the session is not torn down; disposing
/// the lease releases the claim once, and later disposals do nothing.
/// </summary>
public sealed class SessionLease : IDisposable
{
    private readonly SessionEntry _entry;
    private int _released;

    internal SessionLease(SessionEntry entry)
    {
        _entry = entry;
    }

    public IMediaSession Session => _entry.Session;

    /// <summary>When the session was last leased or released through this entry.</summary>
    public DateTimeOffset LastAccess => _entry.LastAccess;

    public bool IsReleased => Volatile.Read(ref _released) != 0;

    public void Dispose()
    {
        if (Interlocked.Exchange(ref _released, 1) == 0)
            _entry.Release();
    }
}
