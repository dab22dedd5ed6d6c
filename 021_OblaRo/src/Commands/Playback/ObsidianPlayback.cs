using OblaRo.Graphics;
using OblaRo.Graphics.Composition;
using OblaRo.Graphics.Media;
using OblaRo.Presentation.Composition;
using OblaRo.ViewModels;

namespace OblaRo.Commands.Playback;

/// <summary>
/// Command-layer helpers for issuing playback messages to the Obsidian render loop
/// and reading back clock state from the composition host.
/// </summary>
internal static class ObsidianPlayback
{
    /// <summary>Gets the driving transport clock if a transport-capable media clock is present.</summary>
    public static PlaybackClockInfo? GetMediaClock(ICanvasViewModel viewModel)
    {
        // A driver that exists but is refused gives null here, so HasMedia is false while
        // IsMediaUnavailable is true. Together they tell "no media" apart from "media blocked by
        // policy".
        var transport = GetTransportClock(viewModel);
        return transport is not null && !IsRefused(viewModel, transport) ? transport : null;
    }

    /// <summary>Gets whether the presentation host has a time-based transport media clock accepted by the current policy.</summary>
    public static bool HasMedia(ICanvasViewModel viewModel)
        => GetMediaClock(viewModel) is not null;

    /// <summary>Gets whether the transport media is present but its faulted source is refused by the current policy.</summary>
    public static bool IsMediaUnavailable(ICanvasViewModel viewModel)
        => GetTransportClock(viewModel) is { } clock && IsRefused(viewModel, clock);

    /// <summary>
    /// The controlled media key wins. If no key is set, or its clock is not found, the primary
    /// media drives. Only time-based descriptors count, so a driver that is not time-based gives
    /// null.
    /// </summary>
    private static PlaybackClockInfo? GetTransportClock(ICanvasViewModel viewModel)
    {
        var host = viewModel?.ContentHost;
        if (host is null) return null;
        var clocks = host.State.Clocks;
        var driver = host.Playback.ControlledMediaKey is { } key
            ? clocks.FindMedia(key)
            : null;
        if (driver is null) driver = clocks.PrimaryMedia;
        if (driver is null) return null;

        return driver.Key.TryGetMediaDescriptor(out var descriptor) && descriptor.IsTimeBased()
            ? driver
            : null;
    }

    /// <summary>
    /// Only a faulted source can be refused, and only while the controller declines faulted media.
    /// </summary>
    private static bool IsRefused(ICanvasViewModel viewModel, PlaybackClockInfo clock)
        => clock.IsSourceFaulted && !viewModel.ContentHost.Playback.PlaysFaultedMedia;

    /// <summary>Gets whether the observed driving media can seek forward.</summary>
    public static bool CanSeekForward(ICanvasViewModel viewModel)
    {
        if (GetMediaClock(viewModel) is not { } clock) return false;
        // A playback range end takes precedence over duration. If neither is known, end is null
        // and forward seeking stays enabled.
        TimeSpan? end = clock.PlaybackRange is { } range ? range.End : clock.Duration;
        // Example: at position 10s with range end 10s, this returns false.
        return end is null || clock.Position < end;
    }

    /// <summary>Gets whether the observed driving media can seek backward.</summary>
    public static bool CanSeekBackward(ICanvasViewModel viewModel)
        => GetMediaClock(viewModel) is { } clock
           && clock.Position > (clock.PlaybackRange?.Begin ?? TimeSpan.Zero);

    /// <summary>Posts a <see cref="PlayMessage"/>. <paramref name="rate"/> overrides the saved rate when set.</summary>
    public static void Play(ICanvasViewModel viewModel, float? rate = null)
        => viewModel.ContentHost.Post(new PlayMessage(rate));

    /// <summary>Posts a <see cref="PauseMessage"/>.</summary>
    public static void Pause(ICanvasViewModel viewModel)
        => viewModel.ContentHost.Post(new PauseMessage());

    /// <summary>Posts a <see cref="SeekMessage"/> for the driving media.</summary>
    public static void Seek(ICanvasViewModel viewModel, TimeSpan position)
        => viewModel.ContentHost.Post(new SeekMessage(position));

    /// <summary>Posts a relative <see cref="SeekMessage"/>, clamped to zero.</summary>
    public static void SeekRelative(ICanvasViewModel viewModel, TimeSpan delta)
    {
        // With no accepted driver, nothing is posted.
        if (GetMediaClock(viewModel) is not { } clock) return;
        // Only the lower bound is clamped here. Example: position 3s with delta −5s seeks to 0.
        var target = clock.Position + delta;
        Seek(viewModel, target < TimeSpan.Zero ? TimeSpan.Zero : target);
    }

    /// <summary>Posts a <see cref="SetRateMessage"/>.</summary>
    public static void SetRate(ICanvasViewModel viewModel, float rate)
        => viewModel.ContentHost.Post(new SetRateMessage(rate));

    /// <summary>Posts a shuttle <see cref="SetRateMessage"/> with the user's shuttle seek interval applied.</summary>
    public static void SetShuttleRate(ICanvasViewModel viewModel, float rate, TimeSpan seekInterval)
    {
        // The interval is stored on the controller, not carried in the message, so it stays in
        // effect for later rate changes until replaced.
        viewModel.ContentHost.Playback.ShuttleSeekInterval = seekInterval;
        viewModel.ContentHost.Post(new SetRateMessage(rate));
    }

    /// <summary>Sets volume and mute on the given media's own track, or on the playback
    /// controller when no media key is given.</summary>
    public static void SetAudio(
        ICanvasViewModel viewModel,
        SemanticKey? mediaKey,
        float volume,
        bool muted)
    {
        // With a key, only that media's track changes and the controller's volume and mute are
        // left alone.
        if (mediaKey is { } key)
            viewModel.ContentHost.Playback.SetMediaAudio(key, volume, muted);
        else
        {
            viewModel.ContentHost.Playback.Volume = volume;
            viewModel.ContentHost.Playback.IsMuted = muted;
        }
    }

    /// <summary>The shuttle rate observed for transport commands. Returns 0 when not shuttling.</summary>
    public static float GetShuttleRate(ICanvasViewModel viewModel)
    {
        var status = viewModel.ContentHost.Playback.PlaybackStatus;
        // The host reports a shuttle as Playing at a negative rate; anything else yields 0.
        return status.State == PlaybackState.Playing && status.PlaybackRate < 0 ? status.PlaybackRate : 0f;
    }

    /// <summary>
    /// Toolbar Prev on a presentation: sends every *shown* time-based media its own start
    /// (not just the driver), and switches the driver back. Partners explicitly show synced
    /// to the driver, so post-Go they share its clock and must restart together.
    /// </summary>
    public static void SeekToStartOfShownMedia(IRenderLoopHost host, Graphics.Composition.Composition composition)
    {
        // SeekMessage carries only a position, so each partner is made the controlled media before
        // its own seek.
        var partners = GetShownPartnerMedia(composition);
        foreach (var partner in partners)
        {
            // Partners with no readable descriptor, or with an empty or invalid clip range, are
            // skipped and keep their position.
            if (partner.Key.TryGetMediaDescriptor(out var descriptor)
                && GetShownMediaStart(descriptor) is { } start)
            {
                host.Post(new SetControlledMediaMessage(partner.Key));
                host.Post(new SeekMessage(start));
            }
        }

        // hand control back to the driver once partners have been seeked
        if (partners.Count > 0)
        {
            // Control must return to the driver before the driver seek below, or that seek would
            // land on the last partner.
            host.Post(new SetControlledMediaMessage(null));
        }

        // The driver is seeked last, after control is back on it.
        if (composition.MediaClockDriver is { } driverKey
            && driverKey.TryGetMediaDescriptor(out var driverDescriptor)
            && GetShownMediaStart(driverDescriptor) is { } driverStart)
        {
            host.Post(new SeekMessage(driverStart));
        }
    }

    /// <summary>
    /// Toolbar Prev on a paged presentation: the *shown* media is usually not the driver
    /// (paging a spacer pane re-drives the clock), so seek the media actually on screen.
    /// </summary>
    public static void SeekToStartOfShownPaneMedia(IRenderLoopHost host, Graphics.Composition.Composition composition, int paneIndex)
    {
        // Nothing is posted for a pane without AV media, an unreadable descriptor, or an empty or
        // invalid clip range.
        var shownKey = PresentationSceneReader.FindPaneAvKey(composition, paneIndex);
        if (shownKey is not { } key
            || !key.TryGetMediaDescriptor(out var descriptor)
            || GetShownMediaStart(descriptor) is not { } start)
            return;

        // Null when the shown media is the driver. Otherwise control stays on the shown partner
        // after this call.
        host.Post(new SetControlledMediaMessage(key == composition.MediaClockDriver ? null : key));
        host.Post(new SeekMessage(start));
    }

    /// <summary>
    /// Go on a presentation: seek every shown time-based media to its own scene-relative
    /// start. Fixes partners that took Go while a neighbor pane still had spacer footage
    /// (driver switch clamped them to its current time).
    /// </summary>
    public static void SeekShownMediaTo(IRenderLoopHost host, Graphics.Composition.Composition composition, ClockSnapshot source)
    {
        // The driver is only recorded in the loop, so that it is seeked after every partner.
        var driverKey = composition.MediaClockDriver;
        TimeSpan? driverPosition = null;
        List<SemanticKey>? partners = null;

        // This walks visuals rather than panes. A key that appears in several visuals is handled
        // once.
        foreach (var visual in composition.Root.FindVisuals(static v =>
            v.Key.TryGetMediaDescriptor(out var d) && d.IsTimeBased()))
        {
            var key = visual.Key;
            if (key == driverKey)
            {
                driverPosition ??= GetCarriedPosition(source, key);
                continue;
            }

            if (partners?.Contains(key) == true) continue;
            (partners ??= new()).Add(key);
        }

        if (partners is not null)
        {
            foreach (var key in partners)
            {
                // Positions come from the snapshot. Media that is absent or faulted there is
                // skipped and left where it is.
                if (GetCarriedPosition(source, key) is { } p)
                {
                    host.Post(new SetControlledMediaMessage(key));
                    host.Post(new SeekMessage(p));
                }
            }
            // Control is handed back even if every partner was skipped.
            host.Post(new SetControlledMediaMessage(null));
        }

        if (driverPosition is { } dp)
        {
            host.Post(new SeekMessage(dp));
        }
    }

    /// <summary>
    /// Time-based media that is SHOWN but is not the driver, with its display position —
    /// the partners a sync-display (Link) Play/Pause must start/stop along with the driver.
    /// </summary>
    public static IReadOnlyList<ShownPaneMedia> GetShownPartnerMedia(Graphics.Composition.Composition composition)
    {
        // The list is created only when a partner is found. With none, a shared empty array is
        // returned.
        List<ShownPaneMedia>? partners = null;
        var count = PresentationSceneReader.GetPaneCount(composition);
        for (var index = 0; index < count; index++)
        {
            // Panes without AV media and the driver's pane are excluded. A key shown in two panes
            // is listed once, with its first pane index.
            if (PresentationSceneReader.FindPaneAvKey(composition, index) is not { } key
                || key == composition.MediaClockDriver)
                continue;

            if (partners?.Exists(p => p.Key == key) == true) continue;
            (partners ??= new()).Add(new ShownPaneMedia(index, key));
        }

        return partners ?? (IReadOnlyList<ShownPaneMedia>)Array.Empty<ShownPaneMedia>();
    }

    /// <summary>
    /// Play/Pause (sync display) on a presentation: start the driver and every SHOWN
    /// partner together. When <paramref name="keys"/> is given, only the listed media start.
    /// </summary>
    public static void PlayShownMedia(
        IRenderLoopHost host, Graphics.Composition.Composition composition, IReadOnlyCollection<SemanticKey>? keys = null)
    {
        var driverKey = composition.MediaClockDriver;
        // With a key list, the driver plays only if it is listed. A null driver never plays when
        // keys are given.
        var playDriver = keys is null || (driverKey is { } dk && keys.Contains(dk));
        var partners = GetShownPartnerMedia(composition);

        // With no partners, a PlayMessage with no rate lets the controller use its own rate.
        if (partners.Count == 0)
        {
            if (playDriver)
                host.Post(new PlayMessage());
            return;
        }

        // Play (not PlayAll): every SHOWN partner starts; off-pane media stays paused
        // per the sync-display Play/Pause contract.
        foreach (var partner in partners)
        {
            if (keys is null || keys.Contains(partner.Key))
                host.Post(new PlayMediaMessage(partner.Key, GetSavedRate(partner.Key)));
        }

        // The driver starts after its partners, each by key with its clip's saved rate.
        if (playDriver && driverKey is { } key)
            host.Post(new PlayMediaMessage(key, GetSavedRate(key)));
    }

    /// <summary>
    /// Play/Pause on a paged presentation: every shown partner clip takes its own saved
    /// audio settings before the shown media start.
    /// </summary>
    public static async Task PlayShownMediaWithSavedAudio(
        IRenderLoopHost host, Graphics.Composition.Composition composition, Data.IRepository repository,
        IReadOnlyCollection<SemanticKey>? keys = null)
    {
        // Saved audio is applied before PlayShownMedia so partners start at their saved volume and
        // mute.
        foreach (var partner in GetShownPartnerMedia(composition))
        {
            if (keys is not null && !keys.Contains(partner.Key))
                continue;
            // Records are resolved one partner at a time. A record that is not a clip leaves that
            // partner's audio unchanged.
            if (await PresentationSceneReader.ResolvePaneRecord(composition, partner.PaneIndex, repository) is Models.Clip clip)
            {
                // The host must also be an ICompositionHost; otherwise the cast throws
                // InvalidCastException.
                var (volume, muted) = Models.PlaybackAttributes.GetSavedAudio(clip.Attributes);
                ((ICompositionHost)host).Playback.SetMediaAudio(partner.Key, volume, muted);
            }
        }

        PlayShownMedia(host, composition, keys);
    }

    /// <summary>
    /// Example: rates 0.5 and 2 are carried, while 1, 0 and negative rates give null.
    /// </summary>
    private static float? GetSavedRate(SemanticKey key)
    {
        // A clip with a saved rate carries it into Play. Non-clip media and clips with
        // the default rate fall through to the controller's own remembered rate.
        return key.TryGetMediaDescriptor(out var descriptor)
               && descriptor is MediaDescriptor.Clip clip
               && clip.PlaybackRate is > 0 and not 1
            ? clip.PlaybackRate
            : null;
    }

    private static TimeSpan? GetCarriedPosition(ClockSnapshot source, SemanticKey key)
    {
        // Faulted sources give null, so their positions are never carried.
        return source.FindMedia(key) is { IsSourceFaulted: false } clock
            ? clock.Position
            : null;
    }

    /// <summary>
    /// Time-based media that is not a clip starts at zero. A clip with an empty or invalid range
    /// gives null, and callers then skip it.
    /// </summary>
    private static TimeSpan? GetShownMediaStart(MediaDescriptor descriptor)
    {
        if (descriptor is not MediaDescriptor.Clip clip)
            return TimeSpan.Zero;

        if (clip.TimeRange.IsEmpty || clip.TimeRange.IsInvalid)
            return null;

        return clip.TimeRange.Begin;
    }

    /// <summary>
    /// The next shuttling rate up the ladder from the current one, or <c>null</c>
    /// when the current rate is at or above the top rung.
    /// </summary>
    public static float? NextRung(Collections.IReadOnlyArray<float> ladder, float current)
    {
        // Returns the first entry above current, which is the next rung only when the ladder is
        // ascending. Example: with {1, 2, 4}, current 2 gives 4 and current 4 gives null.
        for (var i = 0; i < ladder.Count; i++)
        {
            if (ladder[i] > current) return ladder[i];
        }
        // default for float? is null.
        return default;
    }
}
