namespace OblaRo.ViewModels.Designations;

/// <summary>
/// An app-global guard for link row deletes. Checking eligibility and claiming the guard happen
/// under one lock, so only one row delete runs at a time, and a delete is refused shortly after
/// the page's rows have moved.
/// </summary>
internal sealed class LinkDeleteGate
{
    private readonly object _sync = new();
    private bool _isDeleting;
    /// <summary>
    /// Null until the first row move, so no settle window applies before then.
    /// </summary>
    private TimeSpan? _rowsMovedAt;

    /// <summary>
    /// How soon after the last row mutation another delete is still refused: half a second.
    /// </summary>
    public static readonly TimeSpan SettleTime = TimeSpan.FromMilliseconds(500);

    /// <summary>
    /// A row delete may proceed only when no other row's delete is in progress AND no row mutation
    /// has happened within <see cref="SettleTime"/> of it. When this returns true the caller MUST
    /// pair it with exactly one <see cref="End"/>; when it returns false the caller must NOT call
    /// <see cref="End"/> — the flag it would drop belongs to the delete that won.
    /// </summary>
    public bool TryBegin(TimeSpan now, out LinkDeleteRefusal refusal)
    {
        lock (_sync)
        {
            // Checked before the settle window, so a concurrent delete is reported as in flight
            // rather than as just moved.
            if (_isDeleting)
            {
                refusal = LinkDeleteRefusal.DeleteInFlight;
                return false;
            }

            // Strictly less than SettleTime: rows moved at 10.0 s refuse a delete at 10.3 s but
            // allow one at 10.5 s. A now earlier than the move gives a negative gap and is refused
            // too.
            if (_rowsMovedAt is { } movedAt && now - movedAt < SettleTime)
            {
                refusal = LinkDeleteRefusal.RowsJustMoved;
                return false;
            }

            // Claimed under the same lock as the checks, so two callers cannot both pass them.
            _isDeleting = true;
            refusal     = LinkDeleteRefusal.None;
            return true;
        }
    }

    /// <summary>
    /// Releases the guard claimed by a <see cref="TryBegin"/> that returned true. It does not open
    /// the settle window; callers that remove a row report that through <see cref="RowsMoved"/>.
    /// </summary>
    public void End()
    {
        // Drops the flag without checking who set it, which is why only the winner of TryBegin may
        // call this.
        lock (_sync)
            _isDeleting = false;
    }

    /// <summary>
    /// Records the time at which the page's rows just changed, which opens the settle window.
    /// </summary>
    public void RowsMoved(TimeSpan now)
    {
        lock (_sync)
            _rowsMovedAt = now;
    }
}
