using System.Collections.Immutable;
using System.Text.Json;
using OblaRo.Extensions;
using OblaRo.Graphics;
using OblaRo.Graphics.Animation;
using static OblaRo.Graphics.Brush;
using OblaRo.Graphics.Composition;
using static OblaRo.Graphics.Composition.SceneTransitions;
using OblaRo.IO;
using OblaRo.Models;
using OblaRo.Services;
using OblaRo.Settings;

namespace OblaRo.Presentation.Composition;

/// <summary>
/// What an outcome consigns to a live screen: the composition to commit and the one-shot
/// transition clock the host must arm behind it — on that single command,
/// after the commit, so the clock starts at the commit instant.
/// </summary>
public readonly record struct LiveTransition(Graphics.Composition.Composition Composition, SemanticKey? Clock = null)
{
  /// <summary>Whether a transition rides, that is whether a one-shot clock is to be armed.</summary>
  public bool Runs => Clock is not null;

  /// <summary>Posts the deferred clock arm; does nothing where the transition runs none.</summary>
  public void Arm(IRenderLoopHost host)
  {
    // A null clock means the transition armed no one-shot, so nothing is posted and the
    // composition commits on its own.
    if (Clock is { } clock)
    {
      // Posted rather than armed directly so the arm lands after the commit and the one-shot
      // starts at the commit instant.
      host.Post(new ArmClockMessage(clock));
    }
  }
}

/// <summary>
/// The application-side bridges (composition purity — the layering shift): the platform
/// turns the <c>OblaRo.Graphics</c>/<c>OblaRo.Models</c>/<c>OblaRo.Settings</c> values a
/// Decision answers by into the timeline hoists that consign transitions to a running
/// screen. Every method keeps one contract: <see cref="LiveTransition.Clock"/> is
/// the armed one-shot's key, to be posted <b>behind</b> <see cref="LiveTransition.Composition"/>
/// as an <c>ArmClockMessage</c>; firing a one-shot that is not live is a no-op.
/// </summary>
public static class LiveTransitions
{
  /// <summary>No transition rides: the incoming, clock-free.</summary>
  private static LiveTransition None(Graphics.Composition.Composition incoming) => new LiveTransition(incoming, null);

  /// <summary>The <i>shown</i> content of a screen's composition: its tracks evaluated at the
  /// given clocks.</summary>
  private static Graphics.Visual Shown(Graphics.Composition.Composition scene, ClockSnapshot clocks)
  {
    // The track evaluation's second result is discarded; only the visual tree as it stands at
    // these clocks is needed.
    return new TrackEvaluator(scene).Evaluate(clocks, out _);
  }

  /// <summary>Riders at rest above <paramref name="incoming"/>, fading <paramref name="outgoing"/>.</summary>
  private static LiveTransition WithLayers(
    Graphics.Composition.Composition incoming,
    IReadOnlyList<OutgoingContent> outgoing,
    TimeSpan duration,
    bool replacesScene = false)
  {
    // A fresh key per transition, so a one-shot from an earlier change cannot drive this one's
    // layers.
    var clock = ClockKeys.NewOneShot();
    var composition = incoming.WithOutgoingLayers(outgoing, duration, clock, replacesScene);
    // The clock is returned only when some track actually runs on it; otherwise the host would arm
    // a clock nothing listens to.
    return composition.Tracks.Any(t => t.Clock == clock)
      ? new LiveTransition(composition, clock)
      : None(composition);
  }

  /// <summary>Whole-screen handoff (slide / overlay-out) — <see cref="Decision.OutgoingScene"/>.</summary>
  public static LiveTransition WithOutgoingScene(
    this Graphics.Composition.Composition incoming,
    TransitionDecision decision,
    Graphics.Composition.Composition outgoing,
    ClockSnapshot clocks)
  {
    if (!decision.Runs)
    {
      return None(incoming);
    }

    // Transition layers already riding on the outgoing screen are stripped first, so an
    // interrupted handoff does not fade its own leftovers a second time.
    var exiting = outgoing.WithoutTransitionLayers();
    // With nothing visible to fade, the incoming commits bare rather than riding an empty layer.
    if (exiting == Graphics.Composition.Composition.Empty || !exiting.Root.IsVisible)
    {
      return None(incoming);
    }

    var shown = Shown(exiting, clocks);
    // The whole shown tree rides above the incoming root and replaces the scene, so the old screen
    // covers the new one until it has faded.
    return WithLayers(incoming, [new OutgoingContent(incoming.Root.Id, shown.Children, null)], decision.Duration, replacesScene: true);
  }

  /// <summary>A linked pane's media change — <see cref="Decision.OutgoingPane"/>: the outgoing
  /// pane's content rides on at rest above its own pane, fading out.</summary>
  public static LiveTransition WithPaneLoad(
    this Graphics.Composition.Composition incoming,
    TransitionDecision decision,
    Graphics.Composition.Composition outgoing,
    int paneIndex,
    ClockSnapshot clocks)
  {
    if (!decision.Runs)
    {
      // Stale outgoing layers are dropped even when no fade runs, so an earlier pane fade cannot
      // linger over the new content.
      return None(incoming.WithoutOutgoingLayers());
    }

    var paneKey = SemanticKeys.Pane(paneIndex);
    var wasShown = Shown(outgoing, clocks);
    // Both panes must exist: a pane hidden before the change has nothing to fade, and a pane gone
    // from the incoming has nowhere to host the layer.
    if (wasShown.FindFirstVisual(v => v.Key == paneKey) is not { IsVisible: true } wasPane
      || incoming.Root.FindFirstVisual(v => v.Key == paneKey) is not { } isPane)
    {
      return None(incoming.WithoutOutgoingLayers());
    }

    var outgoingLayers = new List<OutgoingContent>
    {
      new OutgoingContent(isPane.Id, wasPane.Children, null)
    };

    // A pane's markup follows its document. A pane that still shows designated
    // content is not replaced here — only a pane whose set empties culls its own markup
    // (See TransitionPolicies) — so the markup that recedes beside it is the outgoing pane's
    // tagged content alone, riding back above the markup half like any other layer.
    var owners = wasPane.FindVisuals(v => v.IsAnnotationPart())
      .Select(v => v.Key.TryGetOwnerId(out var id) ? id : Id<Graphics.Visual>.Empty)
      .Where(id => id != Id<Graphics.Visual>.Empty)
      .ToHashSet();
    // Markup rides out only when the old pane showed annotations with owner ids, and only the
    // parts tagged to those owners, so other panes' markup stays put.
    if (owners.Count > 0
      && wasShown.FindFirstVisual(v => v.IsOverlays()) is { } wasMarkup
      && incoming.Root.FindFirstVisual(v => v.IsOverlays()) is { } isMarkup)
    {
      var outgoingMarkup = wasMarkup.Children
        .Where(c => c.IsVisible && c.IsAnnotationPart() && c.Key.TryGetOwnerId(out var id) && owners.Contains(id))
        .ToImmutableArray();
      if (!outgoingMarkup.IsEmpty)
      {
        outgoingLayers.Add(new OutgoingContent(isMarkup.Id, outgoingMarkup, null));
      }
    }

    return WithLayers(incoming, outgoingLayers, decision.Duration);
  }

  /// <summary>
  /// A linked-media change on a running screen, both halves at once — the paired policy
  /// question: the independent choice of crossfade and container
  /// glide. The composition is <b>both</b>: the handoff riders from the
  /// crossfade, and a seek track gliding the designation video's layout from its shown
  /// layout to the incoming one; the diff starts a seek at the carried value, so the two
  /// stay consistent. Bundle off ⇒ <c>Decide</c> answers None and the bundle commits
  /// unchanged.
  /// </summary>
  public static LiveTransition WithLinkedMediaChange(
    this Graphics.Composition.Composition incoming,
    TransitionDecision fade,
    TransitionDecision glide,
    Graphics.Composition.Composition outgoing,
    ClockSnapshot clocks)
  {
    if (!fade.Runs && !glide.Runs)
    {
      return None(incoming);
    }

    // Both compositions are evaluated at the same clock snapshot, so the outgoing and incoming
    // layouts compared below are taken at one instant.
    var wasShown = Shown(outgoing, clocks);
    var isShown = Shown(incoming, clocks);
    var wasContainers = wasShown.ShownLinkedContainers();
    var isContainers = isShown.ShownLinkedContainers();
    // Containers are matched by key: a container present on both sides neither exits nor enters,
    // even if its content changed.
    var exiting = wasContainers.Where(c => isContainers.All(n => n.Key != c.Key)).ToList();
    var entering = isContainers.Where(c => wasContainers.All(o => o.Key != c.Key)).ToList();
    // A hosted container cannot crossfade — a PDF's render state does not ride out above the
    // markup it follows, it overwrites it beneath — so any non-instant outgoing container hands
    // the fade to the whole designation (the question crossfade) instead of riding a layer.
    if (exiting.Any(c => !SceneTransitions.CanFadeOutLive(c.Children)))
    {
      return None(incoming);
    }

    // One clock drives both the crossfade riders and the seek track, so a single arm starts both
    // halves together.
    var clock = ClockKeys.NewOneShot();
    var composition = incoming;
    var patches = new List<TrackEvent>();
    TimeSpan glideEnd = TimeSpan.Zero;
    // When containers leave, their riders carry the fade and entering containers get no fade-in
    // seek; the seek-in branch runs only when none leave.
    if (fade.Runs && exiting.Count > 0)
    {
      // The hand-over: when the designation's container shifts, the outgoing container rides
      // over the markup beneath — its content codes state above the incoming markup and holds
      // the shifted frame until the incoming container's swap is visible, then recedes.
      if (composition.Root.FindFirstVisual(v => v.Key == SemanticKeys.DesignationDocs()) is { } docHost)
      {
        // With no designation document host in the incoming, the leaving containers get no rider,
        // yet a glide below can still arm the clock.
        composition = composition.WithOutgoingLayers(
          [.. exiting.Select(c => new OutgoingContent(docHost.Id, c.Children, c.Layout))],
          fade.Duration,
          clock);
      }
    }
    else if (fade.Runs)
    {
      // No container leaves: each entering container seeks in from transparent.
      foreach (var container in entering)
      {
        patches.Add(new TrackEvent(
          TimeSpan.Zero,
          new VisualPatch(container.Id, Opacity: 0),
          new Transition(fade.Duration, Easing.Linear, TransitionKind.FromPatch)));
        // With at least one entering container the seek track ends at the fade duration; with none
        // it stays at zero.
        glideEnd = fade.Duration;
      }
    }

    if (glide.Runs)
    {
      var videoKey = SemanticKeys.DesignationVideo();
      var wasVideo = wasShown.FindFirstVisual(v => v.Key == videoKey);
      // A video that was not shown before glides in from the full anchored layout.
      var wasLayout = wasVideo is null ? Layout.Anchored.Full : wasVideo.Layout;
      if (isShown.FindFirstVisual(v => v.Key == videoKey) is { IsVisible: true } isVideo
        && (wasVideo is null || wasVideo.IsVisible)
        && wasLayout != isVideo.Layout)
      {
        patches.Add(new TrackEvent(
          TimeSpan.Zero,
          new VisualPatch(isVideo.Id, Layout: wasLayout),
          new Transition(glide.Duration, Easing.EaseInOut, TransitionKind.FromPatch)));
        // The track end is the longer of fade and glide, e.g. a 300 ms fade with a 500 ms glide
        // ends at 500 ms.
        glideEnd = glide.Duration > glideEnd ? glide.Duration : glideEnd;
      }
    }

    if (patches.Count > 0)
    {
      // A closing event at the track end patches the first patched visual with no values and no
      // transition.
      patches.Add(new TrackEvent(glideEnd, new VisualPatch(patches[0].Patch.VisualId), null));
      composition = composition with { Tracks = composition.Tracks.Add(new Track { Clock = clock, Events = patches.ToImmutableArray() }) };
    }

    return composition.Tracks.Any(t => t.Clock == clock) ? new LiveTransition(composition, clock) : None(composition);
  }

  /// <summary>
  /// A linked-media change on a running screen, deciding both halves from settings — the
  /// crossfade's standard toggle and the glide's independent toggle, with the glide
  /// condition-gated to the change itself (<see cref="TransitionOccasion.LinkedMediaShowHide"/>).
  /// </summary>
  public static LiveTransition WithLinkedMediaChange(
    this Graphics.Composition.Composition incoming,
    ICanvasSettings settings,
    TransitionOccasion occasion,
    Graphics.Composition.Composition outgoing,
    ClockSnapshot clocks)
  {
    // The glide is decided only for a show or hide of linked media; every other occasion runs the
    // crossfade alone.
    return incoming.WithLinkedMediaChange(
      TransitionPolicies.Decide(settings, occasion),
      occasion == TransitionOccasion.LinkedMediaShowHide
        ? TransitionPolicies.Decide(settings, TransitionOccasion.DockGlide)
        : TransitionDecision.None,
      outgoing,
      clocks);
  }

  /// <summary>
  /// A linked page turn that kept its container (the page-turn ruling): the
  /// finishing pane's content rides above its own pane at rest and recedes by crossfade,
  /// beneath the incoming pane's content entering above it. Host-wide like every rider;
  /// no armed clock ⇒ None and the bundle commits unchanged.
  /// </summary>
  public static LiveTransition WithLinkedPaneTurn(
    this Graphics.Composition.Composition incoming,
    TransitionDecision fade,
    Graphics.Composition.Composition outgoing,
    ClockSnapshot clocks,
    int paneIndex)
  {
    if (!fade.Runs)
    {
      return None(incoming);
    }

    var wasShown = Shown(outgoing, clocks);
    var isShown = Shown(incoming, clocks);
    // Only the last shown linked container is searched, so when several are visible the pane index
    // refers to the last one's panes.
    if (LinkedPane(wasShown.ShownLinkedContainers().LastOrDefault(), paneIndex) is not { } wasPane
      || LinkedPane(isShown.ShownLinkedContainers().LastOrDefault(), paneIndex) is not { } isPane)
    {
      return None(incoming);
    }

    return WithLayers(
      incoming,
      [new OutgoingContent(isPane.Id, wasPane.Children, null)],
      fade.Duration);
  }

  /// <summary>A container's one linked pane by index.</summary>
  private static Graphics.Visual? LinkedPane(Graphics.Visual? container, int index) => container
    is null
    ? null
    : container.FindFirstVisual(
      v => v.IsLinkedPane()
        && v.Key.TryGetLinkedPaneIndex(out var i)
        && i == index);

  /// <summary>The shown linked-media document containers — the designation's own and the
  /// linked panes'. (Plain documents are designated media, never linked; their host
  /// crossfades real.)</summary>
  private static List<Graphics.Visual> ShownLinkedContainers(this Graphics.Visual root) => root
    .FindVisuals(v => v.IsLinkedDocument())
    .Where(c => c.IsVisible && c.Opacity > 0f)
    .ToList();
}
