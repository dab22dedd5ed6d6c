using System;
using System.Windows;

namespace OblaRo.Services;

/// <summary>
/// Watches the rendering tier reported for the output windows. While the tier is 0 the
/// watchdog arms a caller-owned timer. On each tick it nudges the windows through the
/// supplied callback. A transition back to a positive tier disarms the timer and logs the
/// recovery. After a bounded number of nudge cycles the watchdog gives up until the next
/// display change.
///
/// The timer is supplied as a setter, so the caller owns the actual
/// <see cref="System.Windows.Threading.DispatcherTimer"/> instance. The setter must arm it
/// when called with <c>true</c> and disarm it when called with <c>false</c>.
/// </summary>
public sealed class DisplayRenderWatchdog : IDisposable
{
    /// <summary>Poll interval reported in the log while armed.</summary>
    public static readonly TimeSpan DefaultInterval = TimeSpan.FromSeconds(2);

    /// <summary>Maximum nudge cycles per arm episode before the watchdog disarms.</summary>
    public const int DefaultMaxNudges = 30;

    private readonly Func<int> _getTier;
    private readonly Func<int> _getDisplayCount;
    private readonly Func<int> _nudge;
    private readonly Action<bool> _setTimerRunning;
    private readonly int _maxNudges;

    private bool _disposed;

    /// <summary>
    /// Last observed tier evaluation (<c>getTier()</c>); <c>-1</c> before the first evaluation.
    /// Public (with a private setter) so diagnostics/test code can read it.
    /// </summary>
    public int LastTier { get; private set; } = -1;

    /// <summary>
    /// The callbacks are stored without null checks and are only invoked when the watchdog
    /// evaluates or ticks.
    /// </summary>
    public DisplayRenderWatchdog(
        Func<int> getTier,
        Func<int> getDisplayCount,
        Func<int> nudge,
        Action<bool> setTimerRunning,
        int maxNudges = DefaultMaxNudges)
    {
        _getTier = getTier;
        _getDisplayCount = getDisplayCount;
        _nudge = nudge;
        _setTimerRunning = setTimerRunning;
        _maxNudges = maxNudges;
    }

    /// <summary>
    /// True while the recovery timer is armed (tier was 0).
    /// </summary>
    public bool IsArmed { get; private set; }

    /// <summary>Counter of window nudges since arming (or last reset).</summary>
    public int NudgeCount { get; private set; }

    /// <summary>
    /// Performs the initial evaluation, which arms the watchdog when the initial tier is 0.
    /// </summary>
    public void Start()
    {
        Evaluate("startup");
    }

    /// <summary>
    /// Call when the rendering tier has changed.
    /// </summary>
    public void OnTierChanged()
    {
        Evaluate("tier change");
    }

    /// <summary>
    /// Call after a display settings change. If the watchdog is armed, the nudge count is
    /// reset first so the full nudge budget restarts, then the tier is re-evaluated.
    /// </summary>
    public void OnDisplaySettingsChanged()
    {
        if (_disposed)
            return;

        // A disarmed watchdog needs no reset here, because arming in Evaluate zeroes the count
        // itself.
        if (IsArmed)
            NudgeCount = 0;

        Evaluate("display settings change");
    }

    /// <summary>
    /// Call from the timer instance that the caller owns. If the tier recovered (is positive),
    /// disarm and log the recovery. If no display is attached, do nothing. If max nudges are
    /// exhausted, log a give-up warning and disarm. Otherwise increment the nudge count and
    /// perform the window nudge.
    /// </summary>
    public void Tick()
    {
        if (_disposed || !IsArmed)
            return;

        int tier = _getTier();
        // Ticks keep LastTier current too, not only the evaluations.
        LastTier = tier;

        if (tier > 0)
        {
            Recovered(tier);
            return;
        }

        // With no display attached the tick returns while staying armed and without counting a
        // nudge, so the budget is not spent while nothing can be drawn.
        if (_getDisplayCount() <= 0)
            return;

        // The budget is checked before counting. With a limit of 30, exactly 30 nudges run and the
        // 31st tick gives up. A limit of 0 gives up on the first tick without nudging.
        if (NudgeCount >= _maxNudges)
        {
            OblaRo.Log.Warning($"Display render watchdog: rendering tier is still 0 after {NudgeCount} window nudges; giving up until the next display change.");
            Disarm();
            return;
        }

        NudgeCount++;
        _nudge();
    }

    /// <summary>
    /// Re-query the tier. A positive tier disarms an armed watchdog; a tier of 0 arms it
    /// if it is not armed already.
    /// </summary>
    private void Evaluate(string reason)
    {
        if (_disposed)
            return;

        int tier = _getTier();
        // The previous value is kept before overwriting so the warning can report it. It is -1
        // when this is the first evaluation.
        int previous = LastTier;
        LastTier = tier;

        // Only a positive tier counts as rendering. Zero and any negative value fall through and
        // arm the watchdog.
        if (tier > 0)
        {
            if (IsArmed)
                Recovered(tier);
            return;
        }

        // An already-armed watchdog is neither re-logged nor reset here. Only
        // OnDisplaySettingsChanged restarts the budget of an armed episode.
        if (IsArmed)
            return;

        int displays = _getDisplayCount();
        OblaRo.Log.Warning(
            $"Display render watchdog: rendering tier dropped to 0 ({reason}; was {previous}) with " +
            $"{displays} display(s) attached; WPF may have stopped painting the windows — " +
            $"nudging them every {DefaultInterval.TotalSeconds:0.#} s until the tier recovers.");

        IsArmed = true;
        NudgeCount = 0;
        // The state is set before arming the timer, so a tick raised by the setter already sees
        // IsArmed.
        _setTimerRunning(true);
    }

    private void Recovered(int tier)
    {
        OblaRo.Log.Info($"Display render watchdog: rendering tier back to {tier} after {NudgeCount} window nudge(s).");
        Disarm();
    }

    private void Disarm()
    {
        IsArmed = false;
        _setTimerRunning(false);
    }

    public void Dispose()
    {
        if (_disposed)
            return;

        // The flag is set first, so Tick and Evaluate return early from here on and cannot re-arm
        // the timer.
        _disposed = true;
        if (IsArmed)
            Disarm();
    }
}
