using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Threading.Tasks;
using OblaRo.Collections;
using OblaRo.Data;
using OblaRo.Graphics;
using OblaRo.Graphics.Animation;
using OblaRo.Graphics.Composition;
using static OblaRo.Graphics.Layout;
using OblaRo.Graphics.Media;
using OblaRo.Media;
using OblaRo.Models;
using OblaRo.Spatial;

namespace OblaRo.Presentation.Composition;

/// <summary>
/// Reads the semantic scene structure to resolve media records and descriptors.
/// Stateless — all methods are pure reads over the scene graph and repository.
/// </summary>
public static partial class PresentationSceneReader
{
  /// <summary>
  /// Reads what each pane shows at the given clocks: the display info of its
  /// current navigation hint (or of its transcript text when it shows no media)
  /// and, when a linked container is shown in it, that container's info with
  /// the hint as content.
  /// Pane-less compositions and panes showing neither contribute nothing.
  /// </summary>
  public static IReadOnlyList<PaneDisplay> ReadPaneDisplays(
    Graphics.Composition.Composition composition,
    ClockSnapshot? clocks = null)
  {
    var displays = new List<PaneDisplay>();

    var panes = composition.Root.FindFirstVisual(v => v.IsPanes());

    if (panes is null)
    {
      return displays;
    }

    // Panes whose key yields no index are dropped. The rest are emitted in ascending index order,
    // not tree order.
    var paneList = panes.Children
      .Where(c => c.IsPane())
      .Select(c => (Node: c, Index: c.Key.TryGetPaneIndex(out var i) ? i : -1))
      .Where(p => p.Index >= 0)
      .OrderBy(p => p.Index);

    foreach (var (pane, paneIndex) in paneList)
    {
      var activeScroller = GetActiveScroller(pane);
      var media = (activeScroller ?? pane).FindFirstVisual(v => v.IsMedia());

      if (media is null)
      {
        var transcript = pane.FindFirstVisual(v => v.IsTranscriptText());
        if (transcript is not null && composition.ItemDisplayInfo.TryGetValue(transcript.Id, out var transcriptInfo))
        {
          displays.Add(new PaneDisplay(paneIndex, transcriptInfo));
        }

        continue;
      }

      var hints = composition.NavigationHints.GetList(paneIndex);
      // Without a scroller hint index, a pane with exactly one hint uses hint 0. With zero or
      // several hints it has no hint, so transportInfo stays null.
      var hintIndex = activeScroller is not null && activeScroller.Key.TryGetScrollerHintIndex(out var si)
        ? si
        : hints is not null && hints.Items.Length == 1 ? 0 : -1;
      var transportInfo = hintIndex < 0 ? null : hints?.GetHint(hintIndex)?.DisplayInfo;

      // A shown linked container takes the pane display; the pane's own
      // hint becomes its content.
      var activeLinked = FindActiveLinkedInfo(composition, pane, clocks);

      // A pane with media always gets an entry, even when both infos are null.
      if (activeLinked is not null)
      {
        displays.Add(new PaneDisplay(paneIndex, activeLinked) { ContentInfo = transportInfo });
      }
      else
      {
        displays.Add(new PaneDisplay(paneIndex, transportInfo));
      }
    }

    return displays;
  }

  /// <summary>
  /// Reads the display of a single pane by index, or null.
  /// </summary>
  public static PaneDisplay? ReadPaneDisplay(
    Graphics.Composition.Composition composition,
    int paneIndex,
    ClockSnapshot? clocks = null)
  {
    // Recomputes every pane's display; the first entry with the index is returned.
    foreach (var display in ReadPaneDisplays(composition, clocks))
    {
      if (display.PaneIndex == paneIndex)
      {
        return display;
      }
    }

    return null;
  }

  /// <summary>
  /// Panes whose scene renders a designation document or scene.
  /// </summary>
  public static IReadOnlySet<int> FindDepositionPanes(
    Graphics.Composition.Composition composition,
    ClockSnapshot? clocks = null)
  {
    HashSet<int>? result = null;

    foreach (var pane in ReadPaneDisplays(composition, clocks))
    {
      if (pane.DisplayInfo?.MediaType is MediaType.DesignationDocument
        or MediaType.DesignationScene)
      {
        (result ??= []).Add(pane.PaneIndex);
      }
    }

    // Returns the shared empty set when no pane qualifies, so nothing is allocated.
    return (IReadOnlySet<int>?)result ?? ImmutableHashSet<int>.Empty;
  }

  /// <summary>
  /// Whether any pane's content is a designation list shown as a designation
  /// list scene.
  /// </summary>
  public static bool ShowsDesignationListScene(Graphics.Composition.Composition? composition)
  {
    if (composition is null)
    {
      return false;
    }

    foreach (var pane in ReadPaneDisplays(composition))
    {
      if (pane.ContentInfo is { MediaType: MediaType.DesignationList, SceneType: MediaType.DesignationListScene })
      {
        return true;
      }
    }

    return false;
  }

  /// <summary>
  /// All linked document containers currently shown, in visual tree order.
  /// A renderable linked pane appears inside the shown container.
  /// </summary>
  public static IReadOnlyList<Visual> FindShownLinkedContainers(
    Graphics.Composition.Composition composition,
    ClockSnapshot? clocks)
  {
    List<Visual>? containers = null;

    foreach (var container in composition.Root.FindVisuals(
      v => v.Key.Head == "linkedDocument"))
    {
      if (IsShown(composition, container, clocks, out _))
      {
        (containers ??= []).Add(container);
      }
    }

    return containers ?? [];
  }

  /// <summary>
  /// The visual IDs of all linked containers currently shown.
  /// Empty when no linked pane is shown.
  /// </summary>
  public static ImmutableArray<Id<Visual>> GetShownLinkedIds(
    Graphics.Composition.Composition composition,
    ClockSnapshot? clocks)
  {
    var containers = FindShownLinkedContainers(composition, clocks);

    if (containers.Count == 0)
    {
      return ImmutableArray<Id<Visual>>.Empty;
    }

    var builder = ImmutableArray.CreateBuilder<Id<Visual>>(containers.Count);

    foreach (var container in containers)
    {
      builder.Add(container.Id);
    }

    return builder.MoveToImmutable();
  }

  /// <summary>
  /// The media records behind all linked documents currently shown, in visual
  /// tree order. Equivalent records are listed once.
  /// </summary>
  public static async Task<IReadOnlyList<IMediaRecord>> ResolveShownLinkedRecords(
    Graphics.Composition.Composition composition,
    ClockSnapshot? clocks,
    IRepository repository)
  {
    List<IMediaRecord> records = [];

    foreach (var container in FindShownLinkedContainers(composition, clocks))
    {
      // A container carries one media part per pane, pane 0 first —
      // backward compatibility with designation documents, which imply
      // a one-part set:

      foreach (var info in ReadLinkedInfos(composition, container))
      {
        // Unresolvable parts are dropped, and equivalent records across containers are listed
        // once, in first-seen order.
        if (await ResolveRecord(info, repository) is { } record &&
          records.All(r => !r.IsEquivalent(record)))
        {
          records.Add(record);
        }
      }
    }

    return records;
  }

  /// <summary>
  /// The record a fault is recorded against and curtain grants cover: for a
  /// designation, its deposition — a fault on one designation of a deposition
  /// suppresses the entire set; for anything else, the record itself.
  /// </summary>
  public static IMediaRecord? ResolveFaultSubject(IMediaRecord? record)
  {
    // A designation without a parent is its own fault subject.
    return record is Designation designation
      ? designation.Parent ?? record
      : record;
  }

  /// <summary>
  /// Captures the linked set on screen for carrying across a document switch:
  /// the record of the latest shown container, whether it is split-screen, and
  /// whether the designation video and the transcript band are hidden at that
  /// moment. Null when no container is shown.
  /// </summary>
  public static async Task<LinkedMediaCarry?> CaptureLinkedMediaCarry(
    Graphics.Composition.Composition composition,
    ClockSnapshot? clocks,
    IRepository repository)
  {
    Visual? best = null;
    var bestAt = TimeSpan.MinValue;

    foreach (var container in composition.Root.FindVisuals(
      v => v.Key.Head == "linkedDocument"))
    {
      // The strict > keeps the earliest of equally timed containers. A container shown only by its
      // own IsVisible is chosen only when nothing fired.
      if (IsShown(composition, container, clocks, out var at) && (best is null || at > bestAt))
      {
        best = container;
        bestAt = at;
      }
    }

    if (best is null || !composition.ItemDisplayInfo.TryGetValue(best.Id, out var info))
    {
      return null;
    }

    // Pane 0 is the media simple designations imply:

    if (await ResolveRecord(info, repository) is not IChildMediaRecord part)
    {
      return null;
    }

    // The first designation video and transcript band anywhere in the tree are used, not ones
    // inside the chosen container.
    var header = composition.Root.FindFirstVisual(v => v.Key.Head == "designationVideo");
    var transcript = composition.Root.FindFirstVisual(v => v.Key.Head == "transcriptBand");

    var carry = new LinkedMediaCarry(
      part,
      IsSplitScreenLinkedContainer(best),
      header is not null && !IsShown(composition, header, clocks, out _),
      transcript is not null && FiredVisibility(composition, transcript, clocks, out _) == false);

    // A multi-part set carries each pane's media, so the incoming document
    // renders the full set rather than collapsing to its part 0:

    foreach (var pane in best.FindVisuals(v => v.IsLinkedPane()))
    {
      // Linked panes without an index or without a resolvable child record are skipped. Each match
      // replaces the part at its index.
      if (pane.Key.TryGetLinkedPaneIndex(out var index) &&
        composition.ItemDisplayInfo.TryGetValue(pane.Id, out var paneInfo) &&
        await ResolveRecord(paneInfo, repository) is IChildMediaRecord paneRecord)
      {
        carry = carry.WithPart(index, paneRecord);
      }
    }

    return carry;
  }

  /// <summary>
  /// Finds the display info for the currently shown linked container in a pane, if any.
  /// </summary>
  private static MediaDisplayInfo? FindActiveLinkedInfo(
    Graphics.Composition.Composition composition,
    Visual pane,
    ClockSnapshot? clocks)
  {
    // Nothing is shown without bindings, and a container needs a binding of its own to compete.
    if (composition.ItemDisplayInfo.IsEmpty)
    {
      return null;
    }

    MediaDisplayInfo? winner = null;
    var winnerAt = TimeSpan.MinValue;

    // Multiple `linkedDocument(N)` containers may be in the visual tree
    // simultaneously — their fired visibility decides which are shown.
    // The latest wins when several are.

    foreach (var container in pane.FindVisuals(v => v.Key.Head == "linkedDocument"))
    {
      if (composition.ItemDisplayInfo.TryGetValue(container.Id, out var info)
        && IsShown(composition, container, clocks, out var at)
        && (winner is null || at > winnerAt))
      {
        // The container's transport item is its first media part — the
        // designated source — when the container renders a set of parts:

        winner = ReadLinkedInfos(composition, container).FirstOrDefault() ?? info;
        winnerAt = at;
      }
    }

    return winner;
  }

  /// <summary>
  /// The display info of a container's media parts, pane 0 first. The
  /// container's own binding stands in for pane 0 when no linked pane 0
  /// is bound, so legacy containers read unchanged.
  /// </summary>
  public static IReadOnlyList<MediaDisplayInfo> ReadLinkedInfos(
    Graphics.Composition.Composition composition,
    Visual container)
  {
    var infos = new List<MediaDisplayInfo>();
    var part0 = false;

    // Parts follow tree order, not pane index order. The pane 0 flag only decides whether the
    // container's own binding is prepended. Example: linked panes 1 and 2 bound and the container
    // bound gives [container, pane 1, pane 2].
    foreach (var pane in container.FindVisuals(v => v.IsLinkedPane()))
    {
      if (composition.ItemDisplayInfo.TryGetValue(pane.Id, out var info))
      {
        part0 |= pane.Key.TryGetLinkedPaneIndex(out var index) && index == 0;
        infos.Add(info);
      }
    }

    if (!part0 && composition.ItemDisplayInfo.TryGetValue(container.Id, out var fallback))
    {
      infos.Insert(0, fallback);
    }

    return infos;
  }

  /// <summary>
  /// The active linked pane within the last shown linked container, else
  /// that container's first linked pane; null when no container is shown.
  /// </summary>
  public static Visual? FindActiveLinkedPane(CompositionState state)
  {
    var containers = FindShownLinkedContainers(state.Composition, state.Clocks);

    if (containers.Count == 0)
    {
      return null;
    }

    // The last shown container in tree order is used, not the one shown latest in time. An active
    // linked pane is honoured only when it lies inside that container.
    var container = containers[^1];

    return state.Interaction.ActiveLinkedPane is { } active
      && container.FindVisual(active.Id) is { } pending
        ? pending
        : container.FindFirstVisual(v => v.IsLinkedPane());
  }

  /// <summary>
  /// Index of the active linked pane, or null when none is active.
  /// </summary>
  public static int? GetActiveLinkedPaneIndex(CompositionState state)
  {
    var pane = FindActiveLinkedPane(state);

    return pane is not null && pane.Key.TryGetLinkedPaneIndex(out var index)
      ? index
      : null;
  }

  /// <summary>
  /// Whether the last shown linked container renders multiple linked panes.
  /// </summary>
  public static bool ShowsLinkedSet(CompositionState state)
  {
    var containers = FindShownLinkedContainers(state.Composition, state.Clocks);
    return containers.Count > 0 && containers[^1].FindVisuals(v => v.IsLinkedPane()).Count > 1;
  }

  /// <summary>
  /// The media record behind a linked pane — its own binding when it has
  /// one, else its container's part for the pane index, else the
  /// container's record.
  /// </summary>
  public static async Task<IMediaRecord?> ResolveLinkedPaneRecord(
    Graphics.Composition.Composition composition,
    Visual linkedPane,
    IRepository repository)
  {
    if (composition.ItemDisplayInfo.TryGetValue(linkedPane.Id, out var info))
    {
      return await ResolveRecord(info, repository);
    }

    var container = FindLinkedContainer(composition.Root, linkedPane.Id);

    if (container is null || !composition.ItemDisplayInfo.TryGetValue(container.Id, out var containerInfo))
    {
      return null;
    }

    var record = await ResolveRecord(containerInfo, repository);

    if (record is IChildMediaRecord set &&
      linkedPane.Key.TryGetLinkedPaneIndex(out var index))
    {
      var parts = LinkedMediaCarry.SetParts(set);

      // An index outside the set's parts falls through to the container's record.
      if (index >= 0 && index < parts.Count)
      {
        return parts[index];
      }
    }

    return record;
  }

  /// <summary>
  /// Whether the visual is shown at the given clocks: its latest fired
  /// visibility, else its own visibility.
  /// </summary>
  public static bool IsVisibleAt(
    Graphics.Composition.Composition composition,
    Visual visual,
    ClockSnapshot? clocks)
    => IsShown(composition, visual, clocks, out _);

  /// <summary>
  /// Whether the composition has hidden the video layer: the media clock
  /// driver is not shown, or the designation video holding it is not shown.
  /// </summary>
  public static bool ReadVideoHidden(
    Graphics.Composition.Composition composition,
    ClockSnapshot? clocks)
  {
    // No declared driver, or a driver key not found in the tree, reads as video not hidden.
    if (composition.MediaClockDriver is not { } driverKey
      || composition.Root.FindFirstVisual(v => v.Key == driverKey) is not { } driver)
    {
      return false;
    }

    if (!IsShown(composition, driver, clocks, out _))
    {
      return true;
    }

    // Only the first designation video holding the driver decides. A driver outside every
    // designation video reads as shown.
    foreach (var canvas in composition.Root.FindVisuals(v => v.Key.Head == "designationVideo"))
    {
      if (canvas.FindFirstVisual(v => v.Key == driverKey) is not null)
      {
        return !IsShown(composition, canvas, clocks, out _);
      }
    }

    return false;
  }

  /// <summary>
  /// Falls back to the visual's own IsVisible only when no event has fired. In that case shownAt is
  /// MinValue, so a statically visible container never beats a fired one in the "latest wins"
  /// comparisons. Among static ones, the first in tree order is kept.
  /// </summary>
  private static bool IsShown(
    Graphics.Composition.Composition composition,
    Visual visual,
    ClockSnapshot? clocks,
    out TimeSpan shownAt)
    => FiredVisibility(composition, visual, clocks, out shownAt)
      ?? visual.IsVisible;

  /// <summary>
  /// Latest fired visibility across all tracks. A track counts only when the snapshot holds a clock
  /// with the same key, so null clocks always give null. Events are read in stored order and
  /// reading stops at the first one past the clock. On equal positions the later event or track
  /// wins, because the comparison is &gt;=. shownAt stays TimeSpan.MinValue when nothing fired.
  /// </summary>
  private static bool? FiredVisibility(
    Graphics.Composition.Composition composition,
    Visual visual,
    ClockSnapshot? clocks,
    out TimeSpan shownAt)
  {
    shownAt = TimeSpan.MinValue;
    bool? result = null;

    foreach (var track in composition.Tracks)
    {
      var clock = clocks?.Clocks.FirstOrDefault(c => c.Key == track.Clock);

      if (clock is not null)
      {
        foreach (var evt in track.Events)
        {
          if (evt.Position > clock.Position)
          {
            break;
          }

          if (evt.Patch.VisualId == visual.Id &&
            evt.Patch.IsVisible is { } isVisible &&
            (result is null || evt.Position >= shownAt))
          {
            result = isVisible;
            shownAt = evt.Position;
          }
        }
      }
    }

    return result;
  }

  /// <summary>
  /// Reads all panes from the composition together with their resolved media records when available.
  /// </summary>
  public static async Task<IReadOnlyList<PaneContent>> ReadPanes(
    Graphics.Composition.Composition composition,
    IRepository repository)
  {
    var contents = new List<PaneContent>();

    var panes = composition.Root.FindFirstVisual(v => v.IsPanes());

    if (panes is null)
    {
      return contents;
    }

    var paneList = panes.Children
      .Where(c => c.IsPane())
      .Select(c => (Node: c, Index: c.Key.TryGetPaneIndex(out var i) ? i : -1))
      .Where(p => p.Index >= 0)
      .OrderBy(p => p.Index);

    foreach (var (pane, paneIndex) in paneList)
    {
      var activeScroller = GetActiveScroller(pane);
      var media = (activeScroller ?? pane).FindFirstVisual(v => v.IsMedia());

      if (media is not null)
      {
        MediaDescriptor? descriptor = null;
        media.Key.TryGetMediaDescriptor(out descriptor);

        var allMedia = ReadPaneMedia(pane, activeScroller);
        // A pane with media but no scrollers still yields one entry.
        if (allMedia.Count == 0)
        {
          allMedia = [new PaneMediaContent(media, activeScroller)];
        }

        var mediaRecord = await ResolveRecord(composition, paneIndex, activeScroller, repository);
        contents.Add(new PaneContent(paneIndex, pane, activeScroller, media, descriptor, mediaRecord, allMedia));
      }
    }

    return contents;
  }

  /// <summary>
  /// The pane's scroller that shows the most of the pane: of several scrollers in a scrolled
  /// strip, the one whose range covers most of 0..1, the first of equals. Null without a scroller.
  /// </summary>
  public static Visual? GetActiveScroller(Visual pane)
  {
    Visual? active = null;
    var shownMost = float.NegativeInfinity;
    foreach (var scroller in pane.FindVisuals(v => v.IsScroller()))
    {
      var range = scroller.Layout is Scrolling scrolling ? scrolling.NormalizedRange : new Range(0f, 1f);
      var shown = Math.Min(range.End, 1f) - Math.Max(range.Begin, 0f);
      if (shown > shownMost)
      {
        shownMost = shown;
        active = scroller;
      }
    }

    return active;
  }

  public static IReadOnlyList<PaneMediaContent> ReadPaneMedia(Visual pane, Visual? activeScroller = null)
  {
    activeScroller ??= GetActiveScroller(pane);

    var list = pane.FindVisuals(v => v.IsScroller())
      .SelectMany(s => s.FindVisuals(v => v.IsMedia()).Select(m => (Scroller: s, Media: m)))
      .OrderBy(x => x.Scroller.Layout is Scrolling scrolling ? scrolling.NormalizedRange.Begin : 0f)
      .Select(x => new PaneMediaContent(x.Media, x.Scroller))
      .ToList();

    // The active scroller moves to the front and the others keep their left-to-right order.
    // OrderBy is stable, so equal left edges keep tree order. Example: scrollers at left 0, 100
    // and 200 with the active one at 200 give [200, 0, 100]. An index of 0 or -1 leaves the list
    // unchanged.
    var idx = activeScroller == null ? -1 : list.FindIndex(i => i.Scroller == activeScroller);

    if (idx > 0)
    {
      var item = list[idx];
      list.RemoveAt(idx);
      list.Insert(0, item);
    }

    return list;
  }

  public static int GetPaneCount(Graphics.Composition.Composition composition)
  {
    var panes = composition.Root.FindFirstVisual(v => v.IsPanes());

    // Counts every child of the panes visual, whether or not it is a pane. Callers treat indices 0
    // to count − 1 as panes.
    return panes?.Children.Length ?? 0;
  }

  public static (bool PaneControlsEnabled, bool ContentLocked) ReadPaneContentLock(
    Graphics.Composition.Composition composition)
  {
    // A hidden root disables both pane controls and the lock. Pane controls also need more than
    // one pane.
    var interactionHidden = !composition.Root.IsVisible;
    var paneCount = interactionHidden ? 0 : GetPaneCount(composition);

    return (
      !interactionHidden && paneCount > 1,
      !interactionHidden && composition.IsPaneContentLocked);
  }

  /// <summary>
  /// Whether the active pane's own media is a still image.
  /// </summary>
  public static bool ShowsImageInActivePane(CompositionState state)
  {
    // The active pane's first media in tree order is checked, not its active scroller's.
    var media = state.Composition.Root
      .FindFirstVisual(SemanticKeys.Pane(GetActivePaneIndex(state)))?
      .FindFirstVisual(v => v.IsMedia());

    return media is not null &&
      media.Key.TryGetMediaDescriptor(out var desc) &&
      desc is MediaDescriptor.Image;
  }

  /// <summary>
  /// Whether the container is a split-screen layout: a renderable linked document
  /// whose bounds are not full-canvas.
  /// </summary>
  public static bool IsSplitScreenLinkedContainer(Visual container)
  {
    return container.Key.Head == "linkedDocument"
      && container.Layout is Anchored { NormalizedBounds: { Width: < 1f } or { Height: < 1f } };
  }

  /// <summary>
  /// Whether the composition has hidden the video for a linked document render.
  /// </summary>
  public static bool IsLinkedWithVideoHidden(
    Graphics.Composition.Composition composition,
    Visual container)
  {
    var video = composition.Root.FindFirstVisual(v => v.Key.Head == "designationVideo");

    if (video is null)
    {
      return false;
    }

    // A statically visible container reads the video's static visibility directly, without
    // consulting tracks.
    if (container.IsVisible)
    {
      return !video.IsVisible;
    }

    // The container is reachable only via an explicit PatchVisibility(true).
    // Walk its track up to that point: the latest shown event's patch
    // establishes the video state then.
    foreach (var track in composition.Tracks)
    {
      var shownEvent = track.Events.FirstOrDefault(
        e => e.Patch.VisualId == container.Id && e.Patch.IsVisible.GetValueOrDefault());

      if (shownEvent is not null)
      {
        var videoVisible = video.IsVisible;

        foreach (var evt in track.Events)
        {
          if (evt.Position > shownEvent.Position)
          {
            break;
          }

          if (evt.Patch.VisualId == video.Id && evt.Patch.IsVisible is { } v)
          {
            videoVisible = v;
          }
        }

        return !videoVisible;
      }
    }

    return false;
  }

  /// <summary>
  /// Returns the active pane index stored in the interaction state, or 0 if unset.
  /// </summary>
  public static int GetActivePaneIndex(CompositionState state)
  {
    // A missing active pane or one without a parsable index both read as pane 0.
    return state.Interaction.ActivePane is { } paneVisual
      && paneVisual.Key.TryGetPaneIndex(out var index)
        ? index
        : 0;
  }

  /// <summary>
  /// The active region's root visual (a pane or linked pane).
  /// </summary>
  public static Visual? GetActiveRegion(CompositionState state)
    => state.Interaction.ActiveLinkedPane ?? state.Interaction.ActivePane;

  /// <summary>
  /// The pane visual (head "pane") containing the given descendant, or null. Linked
  /// panes are not panes.
  /// </summary>
  public static Visual? FindContainingPane(Visual root, Id<Visual> descendantId)
    => FindNearestAncestor(root, descendantId, v => v.IsPane());

  /// <summary>
  /// The linked document container (head "linkedDocument") containing the
  /// given descendant, or null — the container the composition shows (or
  /// hides) as a unit.
  /// </summary>
  public static Visual? FindLinkedContainer(Visual root, Id<Visual> descendantId)
    => FindNearestAncestor(root, descendantId, v => v.IsLinkedDocument());

  private static Visual? FindNearestAncestor(
    Visual root,
    Id<Visual> descendantId,
    Func<Visual, bool> predicate)
  {
    Visual? found = null;

    // Post-order walk: after the descendant is found, ancestors are tested on the way back up, so
    // the first match is the nearest. The descendant itself is never tested, but the root can
    // match. An absent ID gives null.
    bool Walk(Visual visual)
    {
      if (visual.Id == descendantId)
      {
        return true;
      }

      foreach (var child in visual.Children)
      {
        if (Walk(child))
        {
          if (found is null && predicate(visual))
          {
            found = visual;
          }

          return true;
        }
      }

      return false;
    }

    Walk(root);
    return found;
  }

  /// <summary>
  /// Whether the visual with the given ID is rendered: visible in the tree itself and in
  /// every ancestor.
  /// </summary>
  public static bool IsShownInTree(Visual root, Id<Visual> id)
  {
    bool Walk(Visual visual)
    {
      // An invisible visual hides its whole subtree, so the target counts only if the root and
      // every ancestor are visible.
      if (!visual.IsVisible)
      {
        return false;
      }

      if (visual.Id == id)
      {
        return true;
      }

      foreach (var child in visual.Children)
      {
        if (Walk(child))
        {
          return true;
        }
      }

      return false;
    }

    return Walk(root);
  }

  /// <summary>
  /// All linked panes currently shown, in visual tree order across the
  /// shown containers. A renderable pane appears inside its container.
  /// </summary>
  public static IReadOnlyList<Visual> FindShownLinkedPanes(
    Graphics.Composition.Composition composition,
    ClockSnapshot? clocks)
  {
    List<Visual>? panes = null;

    foreach (var container in FindShownLinkedContainers(composition, clocks))
    {
      foreach (var pane in container.FindVisuals(v => v.IsLinkedPane()))
      {
        (panes ??= []).Add(pane);
      }
    }

    return panes ?? [];
  }

  /// <summary>
  /// Returns the ordered cycle of interactive regions for the given composition: pane 0,
  /// pane 1, …, then the panes of shown linked containers in order. Panes
  /// hidden behind an unshown container are skipped — they cannot take focus.
  /// </summary>
  public static IReadOnlyList<Visual> GetActivationCycle(
    Graphics.Composition.Composition composition,
    ClockSnapshot? clocks)
  {
    var panesParent = composition.Root.FindFirstVisual(v => v.IsPanes());

    if (panesParent is null)
    {
      return [];
    }

    var cycle = new List<Visual>(panesParent.Children.Length);

    // Every child of the panes visual enters the cycle unconditionally. Only linked panes depend
    // on their container being shown, and they directly follow their own pane.
    foreach (var pane in panesParent.Children)
    {
      cycle.Add(pane);

      foreach (var container in pane.FindVisuals(v => v.IsLinkedDocument()))
      {
        if (IsShown(composition, container, clocks, out _))
        {
          foreach (var linked in container.FindVisuals(v => v.IsLinkedPane()))
          {
            cycle.Add(linked);
          }
        }
      }
    }

    return cycle;
  }

  /// <summary>
  /// Returns the semantic key of the first Av media visual in a linked pane, or null.
  /// </summary>
  public static SemanticKey? FindLinkedPaneAvKey(Visual linkedPane)
  {
    return FindLinkedPaneAv(linkedPane)?.Key;
  }

  private static Visual? FindLinkedPaneAv(Visual linkedPane)
  {
    // The linked pane itself is tested first, so a time-based linked pane is its own AV visual.
    return linkedPane.FindFirstVisual(v =>
      v.Key.TryGetMediaDescriptor(out var d) && d.IsTimeBased());
  }

  /// <summary>
  /// Gets the transport target (pane index + optional linked clip).
  /// </summary>
  public static TransportTarget GetTransportTarget(CompositionState state)
  {
    var comp = state.Composition;
    var activePane = GetActivePaneIndex(state);

    // When an explicitly activated linked document is present, prefer the
    // target for that explicit context rather than deriving a new default
    // transport target from composition state.
    if (state.Interaction.ActiveLinkedPane is Visual linkedPane &&
      FindLinkedPaneAvKey(linkedPane) is { } explicitLinkedKey)
    {
      return new TransportTarget(activePane, linkedPane.Id, explicitLinkedKey, true);
    }

    // Resolve the display pane for the driver from the composition, not the
    // active pane.
    var displayPane = GetTransportPaneIndex(comp, activePane);
    // The AV key comes from the active pane even when the display pane is the driver's pane.
    var avKey = FindPaneAvKey(comp, activePane);

    return new TransportTarget(displayPane, state.Interaction.ActiveLinkedPane?.Id, avKey, false);
  }

  /// <summary>
  /// Resolves the transport element (media item + container) for a target.
  /// </summary>
  public static TransportItem? GetTransportItem(
    Graphics.Composition.Composition composition,
    TransportTarget target)
  {
    Visual? media;

    if (target.IsLinkedClip &&
      target.LinkedPaneId is { } linkedId)
    {
      // A linked clip whose pane is no longer in the tree resolves to no item. It does not fall
      // back to the pane's media.
      media = composition.Root.FindVisual(linkedId) is { } linked
        ? FindLinkedPaneAv(linked)
        : null;
    }
    else
    {
      media = FindPaneMedia(composition, target.PaneIndex);
    }

    return media is not null
      ? new TransportItem(media.Id, target.LinkedPaneId)
      : null;
  }

  /// <summary>
  /// Whether two compositions/targets refer to the same transport element
  /// (media + container).
  /// </summary>
  public static bool IsSameTransportItem(
    Graphics.Composition.Composition? previous, TransportTarget? previousTarget,
    Graphics.Composition.Composition? next, TransportTarget? nextTarget)
  {
    var previousItem = previous is not null && previousTarget is not null
      ? GetTransportItem(previous, previousTarget)
      : null;

    var nextItem = next is not null && nextTarget is not null
      ? GetTransportItem(next, nextTarget)
      : null;

    // Once either side resolves to an item, only the items are compared. When both are unresolved,
    // the targets match only for the same composition instance and equal targets.
    if (previousItem is not null || nextItem is not null)
    {
      return previousItem == nextItem;
    }

    return ReferenceEquals(previous, next) && previousTarget == nextTarget;
  }

  /// <summary>
  /// Resolves the record behind a transport target: the pane's current
  /// navigation hint, or for a linked clip the media carried in the container.
  /// </summary>
  public static async Task<IMediaRecord?> ResolveTransportRecord(
    Graphics.Composition.Composition composition,
    TransportTarget target,
    IRepository repository)
  {
    if (target.IsLinkedClip &&
      target.LinkedPaneId is { } linkedId &&
      composition.Root.FindVisual(linkedId) is { } linked)
    {
      return await ResolveLinkedPaneRecord(composition, linked, repository);
    }

    return await ResolvePaneRecord(composition, target.PaneIndex, repository);
  }

  /// <summary>
  /// Finds the next navigation hint for the given pane without advancing the pane index.
  /// </summary>
  public static NavigationHint? FindNextHint(Graphics.Composition.Composition composition, int paneIndex)
  {
    return FindHintAt(composition, paneIndex, +1);
  }

  /// <summary>
  /// Finds the previous navigation hint for the given pane without advancing the pane index.
  /// </summary>
  public static NavigationHint? FindPreviousHint(Graphics.Composition.Composition composition, int paneIndex)
  {
    return FindHintAt(composition, paneIndex, -1);
  }

  /// <summary>
  /// Finds the navigation hint at the given offset from the pane's current hint, or null
  /// when the pane or its current hint is unknown.
  /// </summary>
  private static NavigationHint? FindHintAt(Graphics.Composition.Composition composition, int paneIndex, int offset)
  {
    var pane = composition.Root.FindFirstVisual(SemanticKeys.Pane(paneIndex));

    if (pane is null)
    {
      return null;
    }

    var activeScroller = GetActiveScroller(pane);
    var hints = composition.NavigationHints.GetList(paneIndex);
    // Same hint rule as ReadPaneDisplays: no scroller index and not exactly one hint means there
    // is no current hint. An offset past either end is left to GetHint.
    var hintIndex = activeScroller is not null && activeScroller.Key.TryGetScrollerHintIndex(out var si)
      ? si
      : hints is not null && hints.Items.Length == 1 ? 0 : -1;

    if (hintIndex < 0)
    {
      return null;
    }

    return hints?.GetHint(hintIndex + offset);
  }

  /// <summary>
  /// Reads the record for the currently active tab scroller in the given pane. Panes with only
  /// one hint bind no scroller — they resolve as tab 0.
  /// </summary>
  public static Task<IMediaRecord?> ResolvePaneRecord(
    Graphics.Composition.Composition composition,
    int paneIndex,
    IRepository repository)
  {
    var paneNode = composition.Root.FindFirstVisual(SemanticKeys.Pane(paneIndex));
    // A missing pane resolves as tab 0 of its hint list.
    var scroller = paneNode is null ? null : GetActiveScroller(paneNode);

    return ResolveRecord(composition, paneIndex, scroller, repository);
  }

  /// <summary>
  /// Collects all media records referenced by the composition: every pane's
  /// active tab plus every bound item still present in the tree.
  /// Duplicates (e.g. the same record in multiple panes) are removed.
  /// </summary>
  public static async Task<IReadOnlyList<IMediaRecord>> ResolveAllRecords(
    Graphics.Composition.Composition composition,
    IRepository repository)
  {
    List<IMediaRecord> records = [];

    if (composition == Graphics.Composition.Composition.Empty)
    {
      return records;
    }

    void Add(IMediaRecord? record)
    {
      // Equivalence is checked against every kept record, so the first occurrence wins. The cost
      // is quadratic in the number of records.
      if (record is not null && records.All(r => !r.IsEquivalent(record)))
      {
        records.Add(record);
      }
    }

    var paneCount = GetPaneCount(composition);

    // Pane records come first, so they keep their place when a binding resolves to an equivalent
    // record.
    for (int i = 0; i < paneCount; i++)
    {
      Add(await ResolvePaneRecord(composition, i, repository));
    }

    foreach (var (id, info) in composition.ItemDisplayInfo)
    {
      // Bindings whose visual has left the tree are ignored.
      if (composition.Root.FindFirstVisual(v => v.Id == id) is not null)
      {
        Add(await ResolveRecord(info, repository));
      }
    }

    return records;
  }

  public static Task<IMediaRecord?> ResolveRecord(NavigationHint? hint, IRepository repository)
    => ResolveRecord(hint?.DisplayInfo, repository);

  public static Task<IMediaRecord?> ResolveRecord(MediaDisplayInfo? info, IRepository repository)
    => ResolveRecord(info?.MediaId, repository);

  public static async Task<IMediaRecord?> ResolveRecord(string? barcode, IRepository repository)
  {
    // Blank or whitespace-only IDs return null without touching the repository. Otherwise only the
    // first matching record is used.
    if (string.IsNullOrWhiteSpace(barcode))
    {
      return null;
    }

    var read = await repository.Read(
      async r => await r.FindByMediaId(barcode, new FindMediaOptions(RecordRange.First)));

    return read.FirstOrDefault();
  }

  /// <summary>
  /// Finds the display info for the composition node associated with a descriptor.
  /// </summary>
  public static MediaDisplayInfo? FindDisplayInfo(Graphics.Composition.Composition composition, MediaDescriptor descriptor)
  {
    // Navigation hints take precedence over any item binding for the same descriptor.
    foreach (var list in composition.NavigationHints.Lists)
    {
      foreach (var hint in list.Items)
      {
        if (hint.Media == descriptor)
        {
          return hint.DisplayInfo;
        }
      }
    }

    MediaDisplayInfo? transcriptFallback = null;

    foreach (var (id, info) in composition.ItemDisplayInfo)
    {
      var node = composition.Root.FindFirstVisual(v => v.Id == id);

      if (node?.FindFirstVisual(v => v.Key.TryGetMediaDescriptor(out var d) && d == descriptor) is not null)
      {
        // Linked panes render their document as independent clock slots: a
        // linked pane's own binding is the truth over the driver fallback.

        if (VisualExtensions.IsLinkedPane(node))
        {
          return info;
        }

        // Only the first non-linked match is kept, and a later linked pane match still overrides
        // it.
        if (transcriptFallback is null)
        {
          transcriptFallback = info; // the pane driver
        }
      }
    }

    return transcriptFallback;
  }

  /// <summary>
  /// Whether the subtree shows any media with a declared fault. Scene
  /// snapshots and outgoing transitions never count; linked documents are
  /// skipped when excluded.
  /// </summary>
  public static bool ShowsFaultedMedia(
    Visual subtree,
    IReadOnlyList<MediaFault> faults,
    bool excludeLinkedDocuments = false)
  {
    // Snapshot, outgoing-transition and, when excluded, linked subtrees are pruned whole,
    // including their descendants. An empty fault list returns without walking.
    if (faults.Count == 0 ||
      subtree.Key.Head == "scene-snapshot" ||
      SceneTransitions.IsOutgoing(subtree.Key) ||
      (excludeLinkedDocuments && subtree.Key.Head == "linkedDocument"))
    {
      return false;
    }

    if (subtree.Key.TryGetMediaDescriptor(out var descriptor))
    {
      foreach (var fault in faults)
      {
        if (fault.Descriptor == descriptor)
        {
          return true;
        }
      }
    }

    foreach (var child in subtree.Children)
    {
      if (ShowsFaultedMedia(child, faults, excludeLinkedDocuments))
      {
        return true;
      }
    }

    return false;
  }

  /// <summary>
  /// Finds the visual representing the main content of the specified pane.
  /// </summary>
  /// <returns>The visual for the active scroller if present; otherwise the pane visual; or null if the pane does not exist.</returns>
  public static Visual? FindPaneContent(Graphics.Composition.Composition composition, int paneIndex)
  {
    var pane = composition.Root.FindFirstVisual(SemanticKeys.Pane(paneIndex));

    return pane != null ? GetActiveScroller(pane) ?? pane : null;
  }

  /// <summary>
  /// Finds the media visual (any IVisual with a media descriptor key) within a pane.
  /// </summary>
  public static Visual? FindPaneMedia(Graphics.Composition.Composition composition, int paneIndex)
  {
    var pane = composition.Root.FindFirstVisual(SemanticKeys.Pane(paneIndex));

    return pane != null
      ? (GetActiveScroller(pane) ?? pane).FindFirstVisual(v => v.IsMedia())
      : null;
  }

  /// <summary>
  /// Finds the semantic key of the media visual that drives the given pane's
  /// animation clock: the composition's media clock driver when the pane holds
  /// it, else the pane's first time-based media outside linked content.
  /// </summary>
  public static SemanticKey? FindPaneAvKey(Graphics.Composition.Composition composition, int paneIndex)
  {
    var pane = composition.Root.FindFirstVisual(SemanticKeys.Pane(paneIndex));

    if (pane is null)
    {
      return null;
    }

    // The driver takes precedence only when it lies inside this pane.
    if (composition.MediaClockDriver is { } driver
      && pane.FindFirstVisual(v => v.Key == driver) is not null)
    {
      return driver;
    }

    // Linked document subtrees are skipped, but the pane node itself is tested.
    return FindFirstOutsideLinkedContent(pane, v => v.Key.TryGetMediaDescriptor(out var d) && d.IsTimeBased())?.Key;
  }

  private static Visual? FindFirstOutsideLinkedContent(Visual visual, Func<Visual, bool> predicate)
  {
    if (predicate(visual))
    {
      return visual;
    }

    foreach (var child in visual.Children)
    {
      // Linked content belongs to its own clock slots, so it never supplies the pane's AV key.
      if (child.IsLinkedDocument())
      {
        continue;
      }

      if (FindFirstOutsideLinkedContent(child, predicate) is { } found)
      {
        return found;
      }
    }

    return null;
  }

  /// <summary>
  /// The pane whose media element drives transport: the active pane when it
  /// holds time-based media of its own, else the pane holding the
  /// composition's media clock driver, else the active pane.
  /// </summary>
  public static int GetTransportPaneIndex(Graphics.Composition.Composition composition, int activePane)
  {
    // Example: active pane 1 has no time-based media of its own and the driver sits in pane 0, so
    // transport acts on pane 0. Without a driver, or when no pane holds it, the active pane is
    // kept.
    if (FindPaneAvKey(composition, activePane) is not null
      || composition.MediaClockDriver is not { } driverKey)
    {
      return activePane;
    }

    var driverPane = composition.Root.FindFirstVisual(
      v => v.IsPane() && v.FindFirstVisual(c => c.Key == driverKey) is not null);

    return driverPane is not null && driverPane.Key.TryGetPaneIndex(out var index)
      ? index
      : activePane;
  }

  private static async Task<IMediaRecord?> ResolveRecord(
    Graphics.Composition.Composition composition,
    int paneIndex,
    Visual? scroller,
    IRepository repository)
  {
    // A scroller without a hint index resolves as hint 0 even when the pane has several hints.
    // ReadPaneDisplays treats that case as no hint.
    var hint = scroller is not null && scroller.Key.TryGetScrollerHintIndex(out var index)
      ? index
      : 0;

    var navHint = composition.NavigationHints.GetList(paneIndex)?.GetHint(hint);
    var barcode = navHint?.DisplayInfo?.MediaId;

    // When the hint carries no media ID, the pane-level binding is used instead. This covers panes
    // whose content is not a tab hierarchy.
    if (string.IsNullOrWhiteSpace(barcode))
    {
      var paneNode = composition.Root.FindFirstVisual(SemanticKeys.Pane(paneIndex));

      return paneNode is not null
        ? await ResolveRecord(FindPaneItemDisplayInfo(composition, paneNode), repository)
        : null;
    }

    var read = await repository.Read(
      async r => await r.FindByMediaId(barcode, new FindMediaOptions(RecordRange.First)));

    return read.FirstOrDefault();
  }

  /// <summary>
  /// The pane-level media: the binding of the pane node itself or of a pane
  /// part (a pane whose content is not a tab hierarchy, like a spliced
  /// multi-document transcript band). Bindings of linked panes belong to
  /// their documents.
  /// </summary>
  private static MediaDisplayInfo? FindPaneItemDisplayInfo(
    Graphics.Composition.Composition composition,
    Visual pane)
  {
    foreach (var (id, info) in composition.ItemDisplayInfo)
    {
      if (pane.Id == id)
      {
        return info;
      }

      var node = pane.FindFirstVisual(v => v.Id == id);

      if (node is not null && !node.IsLinkedPane())
      {
        return info;
      }
    }

    return null;
  }
}
