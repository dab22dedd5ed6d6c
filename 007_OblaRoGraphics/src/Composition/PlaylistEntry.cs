using System;
using System.Threading;
using System.Threading.Tasks;
using OblaRo.Graphics.Composition;
using OblaRo.Graphics.Media;

namespace OblaRo.Graphics.Composition;

/// <summary>
/// A factory for one playlist slide. The mini mixer composes lazily — the next clip's compose runs
/// only when its beginning is at hand — from a <see cref="SceneComposeContext" /> carrying the
/// upcoming boundary's resolved decisions.
/// </summary>
/// <param name="ComposeScene">Builds the slide's scene. May load media via the context's registry.</param>
/// <param name="Label">Optional UI label (e.g. the clip's file name).</param>
/// <param name="Tag">Optional opaque tag the editor can use to map a slide back to its source.</param>
public sealed record PlaylistEntry
{
    /// <summary>
    /// This is required, so every entry can build its scene. It receives the upcoming boundary's
    /// compose context and a cancellation token, which lets a pending compose stop early.
    /// </summary>
    public required Func<SceneComposeContext, CancellationToken, Task<PlaylistScene>> ComposeScene { get; init; }

    public string? Label { get; init; }

    public object? Tag { get; init; }
}

/// <summary>One scene with its native clock, ready to bind to a canvas.</summary>
public sealed record PlaylistScene
{
    /// <summary>
    /// Both the composition and its clock are required, because DriverPlayedDuration reads the
    /// clock kind and the composition's media clock driver together.
    /// </summary>
    public required Composition Composition { get; init; }

    public required SceneClock Clock { get; init; }

    /// <summary>
    /// When <c>true</c>, advancing to this entry schedules an immediate advance after the holdAfterEnd.
    /// Resolved per boundary by the <see cref="SceneComposeContext" />: the outgoing linked clip's
    /// settled construct flag beats this flag and the workspace default.
    /// </summary>
    public bool AutoAdvance { get; init; } = true;

    /// <summary>
    /// When <c>true</c>, advancing to this entry starts playback automatically; when <c>false</c>,
    /// the clip loads into its canvas paused at its first frame. Resolved like <see cref="AutoAdvance" />.
    /// </summary>
    public bool AutoPlayOnLoad { get; init; } = true;

    /// <summary>
    /// Time the active scene holds on its last frame after its clock ends before advancing. The mini
    /// mixer leaves this at zero — the outgoing clip's holdAfterEnd is a self-management timing built
    /// into its construct, so the mini mixer bakes it into <see cref="Clock" />'s duration instead.
    /// </summary>
    public TimeSpan HoldAfterEnd { get; init; } = TimeSpan.Zero;

    /// <summary>
    /// When <c>true</c>, the canvas's video layer is composited out — audio keeps playing on the
    /// clock, visuals come from the carried and companion overlays alone. Used for stills/graphics
    /// whose real visuals ride as companions; it's what lets a carried overlay outlive its driver.
    /// </summary>
    public bool IsVideoHidden { get; init; }

    /// <summary>
    /// Gain applied to the scene's video-layer audio — the settled <see cref="Media.MediaDescriptor.Clip.Volume" />
    /// of the clip that drives the slide. Almost free when 1 (the mix collapses to pass-through), so
    /// the mini mixer applies it unconditionally and adjusting volume is an instant change.
    /// </summary>
    public float AudioGain { get; init; } = 1f;

    /// <summary>
    /// The slide's companion <see cref="CompanionMedia" /> — carried overlays whose own clocks ride
    /// above the video (a participating driver decoupled from the holder's video clock). Empty when
    /// only the holder's video carries the slide.
    /// </summary>
    public System.Collections.Immutable.ImmutableArray<SceneCompanionMedia> CompanionMedia { get; init; } = System.Collections.Immutable.ImmutableArray<SceneCompanionMedia>.Empty;

    /// <summary>
    /// How long the slide substantively runs on its driver's clock — the driver's
    /// <see cref="SceneClock.Duration" />, or, for a <see cref="SceneClock.Media" />-driven slide,
    /// that position scaled to wall time by the driver's saved construct rate. Untrimmed and
    /// unscaled: <see cref="PlayedDuration" /> owns the hold factors. A slide whose driver is a
    /// companion rather than the holder's own clock (a static holder riding a media driver) has no
    /// end of its own and falls back to <see cref="SceneClock.Duration" /> here.
    /// </summary>
    public TimeSpan DriverPlayedDuration
    {
        get
        {
            // Only a media-clocked slide whose composition names a clock driver is scaled by that
            // driver's saved construct rate. GetSavedRate returns 1 for an unregistered key, a
            // non-clip descriptor or a rate of zero or below, so a zero or negative rate never
            // reaches ToPlayedTime.
            if (Clock is SceneClock.Media && Composition.MediaClockDriver is { } driver)
                return SceneCompanionMedia.ToPlayedTime(Clock.Duration, GetSavedRate(driver));
            // Any other clock kind, or a media clock with no driver key, reports its duration
            // unscaled.
            return Clock.Duration;
        }
    }

    /// <summary>
    /// How long the slide's imagery substantively plays — the later of its driver's
    /// <see cref="DriverPlayedDuration" /> and each companion's clock end. Drives the accumulated
    /// play-time measurement and the edge marker's harvest length. Untrimmed and unscaled.
    /// </summary>
    public TimeSpan PlayedDuration
    {
        get
        {
            // Seeding with the driver's duration means the result is never shorter than it, and
            // with no companions it equals it exactly.
            var end = DriverPlayedDuration;
            // Each companion's end is compared on the same played-time scale as the driver's
            // duration.
            foreach (var companion in CompanionMedia)
                if (companion.PlayedDuration > end)
                    end = companion.PlayedDuration;
            return end;
        }
    }

    /// <summary>
    /// The entry's longest companion layer, or <c>null</c>. A <see cref="SceneCarriedMedia" />'s
    /// minimum play time is a bare wall-clock second count, so a companion the holder itself can
    /// never end on (a static "sticker") must not drive the clock — the floor applies only to a
    /// companion that reaches, or nearly reaches, the holder's end.
    /// </summary>
    public SceneCompanionMedia? LongestCompanion
    {
        get
        {
            SceneCompanionMedia? longest = null;
            // Seeded with the driver's duration, not zero, so a companion must strictly outlast
            // the driver to be returned. An empty list, or companions that all end at or before
            // the driver, yields null. For example, a driver of 8 s with companions of 6 s and 9 s
            // returns the 9 s one, while companions of 8 s and 5 s return null.
            var end = DriverPlayedDuration;
            foreach (var companion in CompanionMedia)
                if (companion.PlayedDuration > end)
                {
                    // The comparison is strict, so when two companions end together the one
                    // earlier in the array is kept.
                    longest = companion;
                    end = companion.PlayedDuration;
                }
            // This stays null exactly when PlayedDuration equals DriverPlayedDuration, so the two
            // properties always agree on which layer ends last.
            return longest;
        }
    }

    /// <summary>
    /// The completed-play factor a slide owes its construct-rate playback: the construct rate the
    /// driver media <em>asked</em> for — saved on its <see cref="Media.MediaDescriptor.Clip" />
    /// construct and surviving aspect-driven engine rate overrides — or 1 for anything that never
    /// carried a construct rate (a still, graphic, solid, or an unregistered key).
    /// </summary>
    public static float GetSavedRate(SemanticKey mediaKey)
        => mediaKey.TryGetMediaDescriptor(out var descriptor)
                && descriptor is MediaDescriptor.Clip clip
                && clip.PlaybackRate > 0
            ? clip.PlaybackRate
            : 1;

    /// <summary>
    /// When non-null, this clip holds on its last frame until the media it is linked to finishes —
    /// the harvest duration of a "Play until end" link, or a linked still/graphic's hold. The mini
    /// mixer trims its drivers to exactly this, never to the slide's composed <see cref="Clock" />
    /// end: a link to a CARRIED clip trims the carried overlay (the outgoing domino), while a link
    /// to a next-DRIVER media trims the outgoing clip's video independently of the next clip's
    /// later audio playback.
    /// </summary>
    public object? LinkedMediaAtEnd { get; init; }

    /// <summary>
    /// Media a prior slide linked "Play until end" to this very clip (the incoming domino): the mini
    /// mixer glues it onto this entry's video so it plays to its natural end while this clip is
    /// still on air, then hands off gaplessly — this clip cuts its video exactly when the carried
    /// clip's video ends and this clip's audio continues through the glued overlay's passenger
    /// audio. Empty when no prior clip links to this one.
    /// </summary>
    public System.Collections.Immutable.ImmutableArray<SceneCarriedMedia> CarriedMedia { get; init; } = System.Collections.Immutable.ImmutableArray<SceneCarriedMedia>.Empty;

    /// <summary>
    /// Optional edge effect blended against the previous scene's last frame as this scene enters
    /// (<c>null</c> — the same-boundary default — cuts hard). The mini mixer reads it from the
    /// incoming clip's construct.
    /// </summary>
    public SceneTransition? EntranceTransition { get; init; }
}

/// <summary>The edge-effect language a playlist slide's entrance edge resolves to.</summary>
/// <param name="Duration">How long the edge effect lasts.</param>
/// <param name="Wipe">
/// The RevealKit shape a wipe sweeps, or <c>null</c> for a plain cross-dissolve.
/// </param>
public sealed record SceneTransition(TimeSpan Duration, RevealShape? Wipe = null);
