using System.Collections.Immutable;
using System.Diagnostics.CodeAnalysis;
using OblaRo.Extensions;
using OblaRo.Graphics;
using OblaRo.Graphics.Commands;
using OblaRo.Graphics.Composition;
using static OblaRo.Graphics.Layout;
using OblaRo.Graphics.Media.Prefetch;
using OblaRo.Presentation.Composition;

namespace OblaRo.Presentation.Commands;

using Composition = OblaRo.Graphics.Composition.Composition;

[ServiceRegistration(CreationPolicy.Singleton, typeof(ICompositionCommandHandler<ScrollPaneCommand>))]
public sealed partial class ScrollPaneHandler : ICompositionCommandHandler<ScrollPaneCommand>
{
	// Preroll on the natural scroll direction: 10 ahead so the bulk of travel has frames, 2
	// behind so a reversal has at least a couple of ready images.
	private const int PrefetchAhead = 10;
	private const int PrefetchBehind = 2;

	/// <summary>
	/// Moves the pane's strip of scrollers by <c>Offset.Y</c>, in the pane's normalized height:
	/// every scroller's range moves down by it, the neighbouring entries of the pane's hint list come
	/// in, one gap apart, where the strip no longer reaches the pane's top or bottom, and scrollers
	/// that left the pane are parked; the entries past the strip are fetched ahead. A pane without
	/// scrollers does not scroll.
	/// </summary>
	public bool TryApply(Composition composition, ScrollPaneCommand command, [NotNullWhen(true)] out Composition? result)
	{
		result = null;
		var root = VisualBuilder.FromVisual(composition.Root);
		if (!root.TryGetPane(command.PaneIndex, out var pane))
			return false;
		var scrollers = FindScrollers(pane, out _, out _);
		if (scrollers.Count == 0)
			return false;

		var dy = command.Offset.Y;
		var gap = command.GapSize;
		var hints = composition.NavigationHints;
		var strip = new List<(VisualBuilder Scroller, Range Range, int Hint)>();
		foreach (var scroller in scrollers)
		{
			var range = ((Scrolling) scroller.Layout).NormalizedRange;
			var moved = new Range(range.Begin + dy, range.End + dy);
			scroller.Layout = new Scrolling(moved);
			strip.Add((scroller, moved, scroller.Key.TryGetScrollerHintIndex(out var hint) ? hint : -1));
		}
		strip.Sort((a, b) => a.Range.Begin.CompareTo(b.Range.Begin));

		// Entries before the first scroller and after the last, each as long as its neighbour.
		var list = hints.GetList(command.PaneIndex);
		var (_, top, topHint) = strip[0];
		while (topHint > 0 && top.Begin - gap > 0f && list?.GetHint(topHint - 1) is { } previous)
		{
			top = new Range(top.Begin - gap - top.Length, top.Begin - gap);
			pane.AddChild(CreateOrRestoreScroller(previous, --topHint, top, root, command.PaneIndex, ref hints));
		}
		var (_, bottom, bottomHint) = strip[^1];
		while (bottomHint >= 0 && bottom.End + gap < 1f && list?.GetHint(bottomHint + 1) is { } next)
		{
			bottom = new Range(bottom.End + gap, bottom.End + gap + bottom.Length);
			pane.AddChild(CreateOrRestoreScroller(next, ++bottomHint, bottom, root, command.PaneIndex, ref hints));
		}

		foreach (var (scroller, range, _) in strip)
			if (range.End <= 0f || range.Begin >= 1f)
				hints = Park(hints, command.PaneIndex, pane, scroller, root);

		// What lies just past the strip, on the side it heads to, is fetched ahead.
		var prefetch = BuildPrefetchHints(root, hints, dy);
		result = composition with { Root = root.Build(), NavigationHints = hints, PrefetchHints = prefetch };
		return true;
	}

	private static NavigationHints Park(NavigationHints hints, int paneIndex, VisualBuilder pane, VisualBuilder scroller, VisualBuilder root)
	{
		// Every scroller is detached from the pane, whether or not it is parked below.
		pane.RemoveChild(scroller);

		// Only a scroller whose hint index resolves in this pane's list is parked.
		if (!scroller.Key.TryGetScrollerHintIndex(out var hintIndex) || hints.GetList(paneIndex)?.GetHint(hintIndex) == null)
			return hints; // not a marked scroller: torn down, not kept live

		var content = scroller.Children.Select(c => c.Build()).ToImmutableArray();

		// A scroller's overlays are a sibling subtree apart on the root overlay layer, each
		// carrying its owner's key — pull the owner's out and park them with the content.
		var owners = content.SelectMany(v => v.FindVisuals(x => x.IsAnnotationPart())).Select(v => v.Key.TryGetOwnerId(out var i) ? i : Id<Visual>.Empty).Where(id => id != Id<Visual>.Empty).ToHashSet();
		var overlays = ImmutableArray<Visual>.Empty;
		if (owners.Count > 0)
		{
			// Without an overlay layer, the content is still parked, with no overlays.
			var overlayLayer = root.FindFirstVisual<VisualBuilder>(v => v.IsOverlays());
			if (overlayLayer != null)
			{
				// Materialised first, so that removing children does not change the sequence being
				// enumerated.
				var annotations = overlayLayer.Children.Where(c => c.IsAnnotationPart() && c.Key.TryGetOwnerId(out var i) && owners.Contains(i)).ToList();
				foreach (var a in annotations)
					overlayLayer.RemoveChild(a);
				overlays = annotations.Select(p => p.Build()).ToImmutableArray();
			}
		}

		// The snapshot stays under this pane and hint until CreateOrRestoreScroller clears it.
		return hints.SetParked(paneIndex, hintIndex, new ParkedContent(content, overlays));
	}

	// Restores the scroller's content from either its parked snapshot or a fresh recipe entry,
	// reattaches its overlays to the root overlay layer, and un-parks the hint.
	private static VisualBuilder CreateOrRestoreScroller(NavigationHint hint, int hintIndex, Range range, VisualBuilder root, int paneIndex, ref NavigationHints hints)
	{
		// Re-read from the current hints, because the passed hint may predate a park. It is used
		// only when the list or entry is absent.
		hint = hints.GetList(paneIndex)?.GetHint(hintIndex) ?? hint;
		var parked = hint.Parked;
		if (parked == null)
			return ScrollerComposer.CreateScroller(hint, hintIndex, range);

		// This overload builds an empty scroller, which is then refilled from the snapshot rather
		// than the recipe.
		var scroller = ScrollerComposer.CreateScroller(hintIndex, range);
		foreach (var c in parked.Content)
			scroller.AddChild(VisualBuilder.FromVisual(c));

		if (!parked.Overlays.IsEmpty)
		{
			var overlayLayer = root.FindFirstVisual<VisualBuilder>(v => v.IsOverlays());
			// If no overlay layer exists, the parked overlays are dropped and the hint is still
			// un-parked.
			if (overlayLayer != null)
				foreach (var o in parked.Overlays)
					overlayLayer.AddChild(VisualBuilder.FromVisual(o));
		}

		// Clearing the snapshot means it is restored only once.
		hints = hints.SetParked(paneIndex, hintIndex, null);
		return scroller;
	}

	// Lists, per pane, the hint entries just outside the span of its active scrollers: more of
	// them on the side the scroll heads to, a couple on the other, prioritised by distance
	// from the span. The result is sorted and deduplicated.
	internal static ImmutableArray<PrefetchHint> BuildPrefetchHints(VisualBuilder root, NavigationHints navigationHints, float deltaY)
	{
		// With deltaY > 0 the window reaches 10 entries before the first active scroller and 2
		// after the last; zero or negative deltaY gives the reverse.
		var ahead = deltaY > 0 ? PrefetchBehind : PrefetchAhead;
		var behind = deltaY > 0 ? PrefetchAhead : PrefetchBehind;
		var hints = new List<PrefetchHint>();
		for (var paneIndex = 0; paneIndex < navigationHints.Lists.Length; paneIndex++)
		{
			var list = navigationHints.Lists[paneIndex];
			if (list.IsEmpty || !root.TryGetPane(paneIndex, out var pane))
				continue;

			// The span of active scrollers; the prefetch window reaches past both of its ends.
			var first = int.MaxValue;
			var last = int.MinValue;
			foreach (var scroller in FindScrollers(pane, out _, out _))
				if (scroller.Key.TryGetScrollerHintIndex(out var scrollerHint))
				{
					first = Math.Min(first, scrollerHint);
					last = Math.Max(last, scrollerHint);
				}

			// No scroller in this pane carries a hint index, so there is no span to prefetch
			// around.
			if (last < first)
				continue;

			// Clamped to the list bounds. With first=5, last=7 and deltaY > 0, it covers indices 0
			// to 9.
			for (var hintIndex = Math.Max(0, first - behind); hintIndex <= Math.Min(list.Items.Length - 1, last + ahead); hintIndex++)
			{
				if (hintIndex >= first && hintIndex <= last)
					continue; // already an active scroller, not a prefetch target
				// Distance from the nearer end of the span. Index 4 gives 1 (Urgent), indices 3
				// and 2 give High, and lower indices give Normal.
				var distance = hintIndex < first ? first - hintIndex : hintIndex - last;
				hints.Add(new PrefetchHint(list.Items[hintIndex].Media, distance <= 1 ? PrefetchPriority.Urgent : distance <= 3 ? PrefetchPriority.High : PrefetchPriority.Normal, distance));
			}
		}

		// One ranked order across panes, duplicates dropped.
		hints.Sort();
		hints.Dedupe();

		return hints.ToImmutableArray();
	}

	/// <summary>
	/// Both layouts are null when the pane has no scroller. First and last follow FindVisuals
	/// order.
	/// </summary>
	private static List<VisualBuilder> FindScrollers(VisualBuilder pane, out Scrolling firstLayout, out Scrolling lastLayout)
	{
		firstLayout = lastLayout = null;
		var scrollers = pane.FindVisuals(v => v.IsScroller()).ToList();
		if (scrollers.Count > 0)
		{
			firstLayout = (Scrolling) scrollers[0].Layout;
			lastLayout = (Scrolling) scrollers[^1].Layout;
		}

		return scrollers;
	}
}
