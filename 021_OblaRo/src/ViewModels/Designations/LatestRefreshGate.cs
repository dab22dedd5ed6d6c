namespace OblaRo.ViewModels.Designations;

/// <summary>
/// Tracks the newest enrollment-store refresh pass and whether a scroll is still owed by an
/// earlier pass.
/// </summary>
internal sealed class LatestRefreshGate
{
    private readonly object _sync = new();
    private int _newest;
    private bool _isScrollOwed;

    /// <summary>
    /// Opens a new pass, which supersedes every earlier one, and records a wanted scroll as owed.
    /// </summary>
    public int Begin(bool wantsScroll)
    {
        lock (_sync)
        {
            if (wantsScroll)
                _isScrollOwed = true;
            // Pre-increment, so the first pass is 1 and every pass number is unique and larger
            // than all earlier ones.
            return ++_newest;
        }
    }

    /// <summary>
    /// Whether <paramref name="pass"/> has been superseded by a newer pass.
    /// </summary>
    public bool IsSuperseded(int pass)
    {
        // Any pass other than the newest counts as superseded, including a number never handed
        // out.
        lock (_sync) return _newest != pass;
    }

    /// <summary>
    /// Takes any scroll a predecessor left owed, together with the one this pass wants.
    /// </summary>
    public bool TakeScroll(bool wantsScroll)
    {
        lock (_sync)
        {
            var wants = wantsScroll || _isScrollOwed;
            // Cleared here so only one pass performs the owed scroll, even if several overlap.
            _isScrollOwed = false;
            return wants;
        }
    }

    /// <summary>
    /// Closes a pass. Only the current pass clears an owed scroll; a pass superseded by a newer
    /// one leaves it alone.
    /// </summary>
    public void End(int pass)
    {
        lock (_sync)
        {
            // A superseded pass must leave the flag, because a newer pass may still owe that
            // scroll.
            if (_newest == pass)
                _isScrollOwed = false;
        }
    }
}
