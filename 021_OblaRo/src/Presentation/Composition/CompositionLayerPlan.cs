using OblaRo.Graphics;
using OblaRo.Graphics.Animation;
using OblaRo.Graphics.Composition;
using OblaRo.Graphics.Media;
using OblaRo.Graphics.Media.Prefetch;
using OblaRo.Spatial;

using System.Collections.Immutable;

namespace OblaRo.Presentation.Composition;

using Composition = OblaRo.Graphics.Composition.Composition;

/// <summary>
/// The shown tree of a composition relative to a driver visual: the playable partners in paint order and
/// the painting visuals beneath and above the driver. Builds stripped copies of the composition for the
/// individual render layers.
/// </summary>
public sealed class CompositionLayerPlan {
    /// <param name="composition">The composition the plan is built from.</param>
    /// <param name="driver">The visual the other visuals are placed beneath or above.</param>
    /// <param name="excluded">Visuals that take part in no set.</param>
    public CompositionLayerPlan(Composition composition, Visual driver, HashSet<Id<Visual>> excluded) {
        // The references are gathered over every visual, hidden ones included, so a visual that is
        // only referred to still keeps its geometry when stripped.
        _composition = composition;
        foreach (Visual visual in composition.Root.FindVisuals(_ => true)) {
            // Visuals that layouts, portal fills and connectors refer to.
            switch (visual.Layout) {
            case Layout.Proxy proxy:
                _referenced.Add(proxy.SourceVisualId);
                break;
            // Only an anchored layout that names a visual to anchor to adds a reference; one
            // without such a visual adds nothing.
            case Layout.Anchored { RelativeTo: { } anchor }:
                _referenced.Add(anchor);
                break;
            }
            if (visual.Style.Fill is Brush.Portal portal) {
                _referenced.Add(portal.ContentId);
                _referenced.Add(portal.RegionId);
            }
            if (visual.Geometry is Geometry.Connector connector) {
                _referenced.Add(connector.Source);
                _referenced.Add(connector.Destination);
            }
        }
        // Visuals an event makes visible count as shown even while hidden.
        HashSet<Id<Visual>> shownByEvent = [];
        // An event counts only when its patch sets visibility to true; an unset value is read as
        // false.
        foreach (Track track in composition.Tracks) {
            foreach (TrackEvent evt in track.Events) {
                if (evt.Patch.IsVisible.GetValueOrDefault())
                    shownByEvent.Add(evt.Patch.VisualId);
            }
        }
        // Paint indices count up in depth-first order, a parent before its children, so a lower
        // index paints earlier.
        int next = 0;
        walk(composition.Root, null, false);
        // A driver that is null or not in the shown tree gives index -1, so no index falls below
        // it and every painting visual goes to Above.
        _driverIndex = driver is not null && _paintIndex.TryGetValue(driver.Id, out int driverIndex) ? driverIndex : -1;
        foreach ((Id<Visual> id, Visual visual) in _byId) {
            // Excluded visuals are still walked and indexed; they only stay out of Partners,
            // Beneath and Above.
            if (excluded.Contains(id)) continue;
            // Playables never enter Beneath or Above; they are handled only as partners.
            if (_playable.Contains(id)) {
                // The driver itself is no partner of its own.
                if (driver is null || id != driver.Id) Partners.Add(visual);
            } else if (VisualPaintExtensions.Paints(visual)) {
                (_paintIndex[id] < _driverIndex ? Beneath : Above).Add(id);
            }
        }
        // Paint order: nearest the background first.
        Partners.Sort((a, b) => _paintIndex[a.Id].CompareTo(_paintIndex[b.Id]));

        // A hidden visual not shown by an event is skipped together with its whole subtree, even
        // when a child has an event of its own.
        void walk(Visual visual, Visual? parent, bool underPlayable) {
            if (!visual.IsVisible && !shownByEvent.Contains(visual.Id)) return;
            _byId[visual.Id] = visual;
            _paintIndex[visual.Id] = next++;
            if (parent is not null) _parentOf[visual.Id] = parent;
            if (underPlayable) _underPlayable.Add(visual.Id);
            bool playable = IsPlayable(visual);
            if (playable) _playable.Add(visual.Id);
            foreach (Visual child in visual.Children) walk(child, visual, underPlayable || playable);
        }
    }

    /// <summary>Whether a visual is playable media: a clip, an audiovisual or an animated model.</summary>
    public static bool IsPlayable(Visual visual) =>
        visual.IsMedia()
        && visual.Key.TryGetMediaDescriptor(out MediaDescriptor? descriptor)
        && descriptor is MediaDescriptor.Clip or MediaDescriptor.Audiovisual or MediaDescriptor.Model { IsAnimated: true };

    /// <summary>The popups moved beneath the driver.</summary>
    public IReadOnlyList<Id<Visual>> MovedPopups => _movedPopups;

    /// <summary>Every shown visual, in paint order.</summary>
    public IEnumerable<Visual> Shown => _byId.Values.OrderBy(v => _paintIndex[v.Id]);

    /// <summary>The shown visual with the given id.</summary>
    public Visual Visual(Id<Visual> id) => _byId[id];

    /// <summary>Whether the plan's tree shows the id.</summary>
    public bool Contains(Id<Visual> id) => _byId.ContainsKey(id);

    /// <summary>Paint order of the visual in the plan's tree.</summary>
    public int PaintIndex(Id<Visual> id) => _paintIndex[id];

    /// <summary>The visual's parent, or <c>null</c> for the root.</summary>
    public Visual? Parent(Id<Visual> id) => _parentOf.GetValueOrDefault(id);

    /// <summary>Whether the visual sits beneath a playable in the tree.</summary>
    public bool IsUnderPlayable(Id<Visual> id) => _underPlayable.Contains(id);

    /// <summary>Whether the identified visual is a playable.</summary>
    public bool IsPlayable(Id<Visual> id) => _playable.Contains(id);

    /// <summary>
    /// Whether the visual paints before the driver. Without a driver everything paints before it.
    /// </summary>
    public bool PaintsBefore(Visual visual, Visual? driver) =>
        driver is null || _paintIndex[visual.Id] < _driverIndex;

    /// <summary>The nearest ancestor with a layout of its own, or <c>null</c> when the chain reaches the root first.</summary>
    public Visual? PaneOf(Visual visual) {
        // The walk stops at the root, which has no parent entry, so the loop ends with null there.
        for (Visual current = visual; _parentOf.TryGetValue(current.Id, out Visual? parent); current = parent) {
            if (parent.Layout is Layout.Root) return null;
            if (parent.Layout is not Layout.Inherited) return parent;
        }
        return null;
    }

    /// <summary>
    /// Moves a popup from the above set to the beneath set, together with the annotation parts of the same
    /// series.
    /// </summary>
    public void MoveCalloutToBeneath(Visual popup) {
        // The second key value marks the series; without one only the popup itself moves.
        string? series = popup.Key.TryGetValueAt(1, out string? popupSeries) ? popupSeries : null;
        // The loop runs over a copy because Above is changed inside it.
        foreach (Id<Visual> id in Above.ToList()) {
            Visual shown = _byId[id];
            // The popup moves only if it is in Above; a popup already beneath leaves the sets as
            // they are but is still recorded.
            if (id == popup.Id || series is not null && shown.IsAnnotationPart()
                && shown.Key.TryGetValueAt(1, out string? shownSeries) && shownSeries == series) {
                Above.Remove(id);
                Beneath.Add(id);
            }
        }
        _movedPopups.Add(popup.Id);
    }

    readonly Composition _composition;
    readonly int _driverIndex;
    readonly Dictionary<Id<Visual>, Visual> _byId = [];
    readonly Dictionary<Id<Visual>, Visual> _parentOf = [];
    readonly Dictionary<Id<Visual>, int> _paintIndex = [];
    readonly HashSet<Id<Visual>> _underPlayable = [];
    readonly HashSet<Id<Visual>> _playable = [];
    readonly List<Id<Visual>> _movedPopups = [];
    // Visuals referenced by layouts, portal fills and connectors: a referenced playable keeps its geometry.
    readonly HashSet<Id<Visual>> _referenced = [];

    public List<Visual> Partners { get; } = [];

    public HashSet<Id<Visual>> Beneath { get; } = [];

    public HashSet<Id<Visual>> Above { get; } = [];

    /// <summary>
    /// The <paramref name="layer"/> plus every ancestor of its visuals up to the root.
    /// </summary>
    public HashSet<Id<Visual>> Relevant(HashSet<Id<Visual>> layer) {
        // Every id in the layer must be in the shown tree, or the lookup throws.
        HashSet<Id<Visual>> relevant = new(layer);
        foreach (Id<Visual> id in layer)
            for (Visual current = _byId[id]; _parentOf.TryGetValue(current.Id, out Visual? parent); current = parent)
                relevant.Add(parent.Id);
        return relevant;
    }

    /// <summary>
    /// The composition with the kept visuals' styles intact and every other style stripped; chrome visuals
    /// lose their fill, and <paramref name="normalizeBlend"/> resets the kept visuals' blend mode.
    /// </summary>
    public Composition BuildLayer(
        HashSet<Id<Visual>> keep, bool normalizeBlend = false, HashSet<Id<Visual>>? chrome = null)
        => _composition with {
            Root = Strip(_composition.Root, keep, normalizeBlend, null, chrome, interior: null, _referenced),
            PrefetchHints = ImmutableArray<PrefetchHint>.Empty,
        };

    /// <summary>A portal's interior: the portal keeps its fill, its content is clipped away with a stripped style, everything else strips.</summary>
    public Composition BuildPortalInterior(Id<Visual> portal, Id<Visual> content)
        => _composition with {
            Root = Strip(_composition.Root, keep: [], normalizeBlend: false, null, null, interior: (portal, content, false), _referenced),
            PrefetchHints = ImmutableArray<PrefetchHint>.Empty,
        };

    /// <summary>
    /// A whole portal: the portal keeps its full style, its content keeps its own style but is clipped
    /// away, and everything outside the portal strips.
    /// </summary>
    public Composition BuildPortalLayer(Id<Visual> portal, Id<Visual> content)
        => _composition with {
            Root = Strip(_composition.Root, keep: [], normalizeBlend: false, null, null, interior: (portal, content, true), _referenced),
            PrefetchHints = ImmutableArray<PrefetchHint>.Empty,
        };

    /// <summary>The mask: the target paints in solid white, fully opaque and visible; everything else strips.</summary>
    public Composition BuildMask(Id<Visual> target)
        => _composition with {
            Root = Strip(_composition.Root, keep: [], normalizeBlend: false, target, null, interior: null, _referenced),
            PrefetchHints = ImmutableArray<PrefetchHint>.Empty,
        };

    // A practically empty clip for portal content.
    static readonly Geometry ClippedAway = new Geometry.Rectangle(new Extent(0f, 0f, 0.001f, 0.001f));
    /// <summary>
    /// Opaque white, so a mask target covers fully wherever it paints.
    /// </summary>
    static readonly Style MaskStyle = new() { Fill = new Brush.SolidColor(new Graphics.Color(255, 255, 255, 255)) };

    // keepSubtree: the descendants of a portal or its content keep their styles outside the portal's own handling.
    static Visual Strip(
        Visual visual, HashSet<Id<Visual>> keep, bool normalizeBlend, Id<Visual>? mask, HashSet<Id<Visual>>? chrome,
        (Id<Visual> portal, Id<Visual> content, bool isWholePortal)? interior, HashSet<Id<Visual>> referenced,
        bool keepSubtree = false) {
        // Children are stripped first, and they inherit keepSubtree from either portal role of
        // their parent.
        var isPortalContent = interior is { } p && visual.Id == p.content;
        var isWholePortal = interior is { isWholePortal: true } w && visual.Id == w.portal;
        ImmutableArray<Visual> children = visual.Children.Length == 0 ? visual.Children
            : [.. visual.Children.Select(child => Strip(child, keep, normalizeBlend, mask, chrome, interior, referenced, keepSubtree || isPortalContent || isWholePortal))];
        // The mask target wins over every other rule, even when it is hidden or faded.
        if (mask is { } mask1 && visual.Id == mask1)
            return visual with { Style = MaskStyle, Opacity = 1, IsVisible = true, Children = children };
        // When building a portal, keep and chrome are ignored, and no geometry is emptied.
        if (interior is { } p2) {
            if (visual.Id == p2.portal) {
                // A whole portal keeps its style as it is.
                if (p2.isWholePortal)
                    return visual with { Children = children };
                // A portal interior keeps only the portal's fill.
                return visual with {
                    Style = visual.Style with { Stroke = Stroke.None, LineDecorations = LineDecorations.None, Underlay = null },
                    Children = children,
                };
            }
            else if (isPortalContent)
                // The portal content is clipped away; only a whole portal keeps its style.
                return visual with {
                    Style = p2.isWholePortal ? visual.Style : Stripped(visual.Style),
                    ClippingMask = ClippedAway,
                    Children = children,
                };
            else if (!keepSubtree)
                return visual with { Style = Stripped(visual.Style), Children = children };
            // Descendants of the portal or its content keep their full style.
            return visual with { Children = children };
        }
        // Chrome keeps its geometry and everything but its fill.
        Style style = keep.Contains(visual.Id)
            ? chrome is not null && chrome.Contains(visual.Id)
                ? visual.Style with { Fill = Brush.Empty.Instance }
                : normalizeBlend
                    ? visual.Style with { BlendMode = BlendMode.SrcOver }
                    : visual.Style
            : Stripped(visual.Style);
        // A non-kept leaf playable that nothing refers to loses its geometry, so it is dropped
        // from this layer; referenced ones keep their shape for portals, proxies and connectors.
        Geometry geometry = visual.Geometry;
        if (mask is null && !keep.Contains(visual.Id) && visual.Children.Length == 0
            && !referenced.Contains(visual.Id) && IsPlayable(visual))
            geometry = Geometry.Empty.Instance;
        return visual with { Style = style, Geometry = geometry, Children = children };
    }

    /// <summary>
    /// Blend mode, opacity and geometry survive, so a stripped visual keeps its place and clip but
    /// paints nothing.
    /// </summary>
    static Style Stripped(Style style) => style with {
        Fill = Brush.Empty.Instance,
        Stroke = Stroke.None,
        LineDecorations = LineDecorations.None,
        Underlay = null,
    };
}
