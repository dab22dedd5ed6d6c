namespace OblaRo.Graphics.Media;

/// <summary>
/// One retained session with its lease count. A retired entry hands out no more leases; its
/// session is disposed by the registry once the last lease is released.
/// </summary>
public sealed class SessionEntry
{
    private readonly object _gate = new();
    private int _leases;
    private bool _retired;
    private DateTimeOffset _lastAccess;

    public SessionEntry(IMediaSession session, IMediaSessionContext context)
    {
        Session = session;
        SessionContext = context;
        _lastAccess = DateTimeOffset.UtcNow;
    }

    public IMediaSession Session { get; }

    public IMediaSessionContext SessionContext { get; }

    public bool IsLeased
    {
        get { lock (_gate) return _leases > 0; }
    }

    public bool IsRetired
    {
        get { lock (_gate) return _retired; }
    }

    public DateTimeOffset LastAccess
    {
        get { lock (_gate) return _lastAccess; }
    }

    /// <summary>
    /// A new lease, or null when the entry is retired or its session is disposed.
    /// </summary>
    public SessionLease? TryAcquireLease()
    {
        lock (_gate)
        {
            if (_retired || Session.State == SessionState.Disposed)
                return null;
            _leases++;
            _lastAccess = DateTimeOffset.UtcNow;
            return new SessionLease(this);
        }
    }

    internal void Release()
    {
        lock (_gate)
        {
            if (_leases > 0)
                _leases--;
            _lastAccess = DateTimeOffset.UtcNow;
        }
    }

    /// <summary>
    /// Retires the entry when no lease is held and it has been unused for at least
    /// <paramref name="idleAge"/>. Returns whether it is retired now.
    /// </summary>
    public bool TryRetire(DateTimeOffset utcNow, TimeSpan idleAge)
    {
        lock (_gate)
        {
            if (_retired)
                return false;
            if (_leases > 0 || utcNow - _lastAccess < idleAge)
                return false;
            _retired = true;
            return true;
        }
    }

    /// <summary>
    /// Retires a faulted entry whatever its leases, so that no new lease reaches its session.
    /// </summary>
    public bool TryRetireFaulted()
    {
        lock (_gate)
        {
            if (_retired || Session.State != SessionState.Faulted)
                return false;
            _retired = true;
            return true;
        }
    }

    public Task DisposeSession() => Session.DisposeAsync().AsTask();
}
