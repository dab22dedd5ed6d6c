using OblaRo.Graphics;

namespace OblaRo.Presentation;

// The shared "layer" numbers for stacking sibling visuals, one band of `Width` each:
//
//   100000..199999   Focus
//   200000..299999   Obscure
//   300000..399999   Exclusion media
//   400000..499999   Screen media
//   500000..599999   Multiply media
//   600000..699999   Normal media
//   800000..899999   Callout source
//   900000..999999   Callout veil
//
// Callout parts in the overlay use their own bands: connector at 100000, source
// overlay at 300000, popup at 500000. A negative z-index counts as band 0.
public static class ZIndexBands
{
    public const int Width = 100000;

    public const int Focus = Width;
    public const int Obscure = 2 * Width;
    public const int Exclusion = 3 * Width; // 300000
    public const int Screen = 4 * Width; // 400000
    public const int Multiply = 5 * Width;
    public const int Normal = 6 * Width;
    public const int CalloutSource = 8 * Width;
    public const int CalloutVeil = 9 * Width;

    /// <summary>
    /// These overlay bands reuse the same numbers as Focus, Exclusion and Multiply; they only mean
    /// callout roles among overlay children, which RoleOf relies on.
    /// </summary>
    public const int CalloutConnector = Width; // 100000
    public const int CalloutSourceOverlay = 3 * Width; // 300000
    public const int CalloutPopup = 5 * Width; // 500000

    /// The band a z-index falls in; negative values fall in band 0.
    public static int BandOf(int zIndex)
    {
        // Integer division truncates to the band floor, e.g. 345678 / 100000 * 100000 = 300000;
        // the sign check keeps negatives from landing in a negative band.
        return zIndex >= 0 ? zIndex / Width * Width : 0;
    }

    /// The lowest slot inside `band`.
    public static int FirstSlot(int band)
    {
        // The band value itself is never a slot, so a packed sibling always sits strictly inside
        // its band, e.g. Focus packs from 100001.
        return band + 1;
    }

    /// The highest slot inside `band`.
    public static int Top(int band)
    {
        // The last value before the next band starts, e.g. Top(Obscure) is 299999.
        return band + Width - 1;
    }

    // Focus and Obscure annotations take their own bands; any other kind is banded by
    // its blend mode, with Normal for every other blend.
    public static int MediaBandOf(string kind, BlendMode blend)
    {
        return kind switch
        {
            nameof(Focus) => Focus, // 100000
            nameof(Obscure) => Obscure, // 200000
            _ => blend switch
            {
                BlendMode.Exclusion => Exclusion,
                BlendMode.Screen => Screen,
                BlendMode.Multiply => Multiply,
                _ => Normal // 600000
            }
        };
    }

    /// <summary>
    ///     The band a media child sits in: an annotation by its kind and blend mode
    ///     (<see cref="MediaBandOf(string,BlendMode)"/>); an annotation part in the callout
    ///     veil when its fill is a backdrop, otherwise in the callout source band; any
    ///     other child stays in the band its current z-index falls in.
    /// </summary>
    public static int MediaBandOf(IVisual child)
    {
        if (child.IsAnnotation()) return MediaBandOf(child.AnnotationKind(), child.Style.BlendMode);
        // Parts are told apart only by a backdrop fill, so changing a veil's fill moves it to the
        // source band.
        if (child.IsAnnotationPart()) return child.Style.Fill is Brush.Backdrop ? CalloutVeil : CalloutSource;

        return BandOf(child.ZIndex);
    }

    /// <summary>
    ///     A callout part's own role, determined by the band it sits in. `null` for
    ///     anything else.
    /// </summary>
    public static CalloutPartRole? RoleOf(IVisual overlayChild)
    {
        if (!overlayChild.IsAnnotationPart()) return null;
        // Role comes purely from the current band, so a part must already be arranged into its
        // overlay band before this returns anything but null.
        return BandOf(overlayChild.ZIndex) switch
        {
            CalloutConnector => CalloutPartRole.Connector,
            CalloutSourceOverlay => CalloutPartRole.SourceOverlay,
            CalloutPopup => CalloutPartRole.Popup,
            _ => null
        };
    }

    /// <summary>
    ///     Groups siblings by their band and packs each group into consecutive slots from
    ///     the band's first slot, keeping their z-index order.
    /// </summary>
    public static void Arrange(IReadOnlyList<VisualBuilder> siblings,
        Func<VisualBuilder, int> bandOf)
    {
        // Groups keep their first-seen order, but each group writes only its own band, so the
        // order between groups does not matter.
        foreach (IGrouping<int, VisualBuilder> group in siblings.GroupBy(bandOf))
        {
            int slot = FirstSlot(group.Key);
            // Slots are renumbered from scratch, closing gaps: members at 600050, 600007 and
            // 600900 become 600001, 600002 and 600003.
            foreach (VisualBuilder member in group.OrderBy(m => m.ZIndex)) member.ZIndex = slot++;
        }
    }

    /// <summary>
    ///     Arranges media children into the bands given by <see cref="MediaBandOf(IVisual)"/>.
    /// </summary>
    public static void ArrangeMediaChildren(IReadOnlyList<VisualBuilder> children)
    {
        Arrange(children, MediaBandOf);
    }

    public static void ArrangeOverlayChildren(IReadOnlyList<VisualBuilder> children)
    {
        // Parts without an owner id are left untouched; the default owner in the selector is never
        // reached because the filter already required one.
        IReadOnlyList<IGrouping<Id<Visual>, VisualBuilder>> partGroups = children
            .Where(c => c.IsAnnotationPart() && c.Key.TryGetOwnerId(out _))
            .GroupBy(c => c.Key.TryGetOwnerId(out Id<Visual> owner) ? owner : default)
            .ToList();

        // Callout parts are grouped by their owner; the groups are ordered by their popup's
        // z-index (or their lowest part's when there is no popup). Each part goes to the first
        // slot of its overlay band, offset by its group's position in that order.
        List<(List<VisualBuilder> Parts, VisualBuilder Popup)> partOwners = partGroups
            .Select(g => (Parts: g.ToList(), Popup: g.FirstOrDefault(p => p.IsCalloutPopup())))
            .OrderBy(g => g.Popup?.ZIndex ?? g.Parts.Min(p => p.ZIndex))
            .ToList();

        var annotationOrder = 0;
        foreach ((List<VisualBuilder> parts, VisualBuilder? popup) in partOwners)
        {
            // Every part of one owner gets the same offset, so the third owner's connector lands
            // at 100003 and its popup at 500003, keeping owners in step across bands.
            foreach (VisualBuilder part in parts) part.ZIndex = FirstSlot(OverlayBandOf(part)) + annotationOrder;

            annotationOrder++;
        }
    }

    /// <summary>
    ///     The overlay band for a callout part: by its role when it has one; otherwise a
    ///     connector shape goes to the connector band, a popup that is not a proxy to the
    ///     popup band, and anything else to the source overlay band.
    /// </summary>
    public static int OverlayBandOf(IVisual part)
    {
        CalloutPartRole? role = RoleOf(part);
        return role switch
        {
            not null => role switch
            {
                CalloutPartRole.Connector => CalloutConnector,
                CalloutPartRole.SourceOverlay => CalloutSourceOverlay,
                CalloutPartRole.Popup => CalloutPopup,
                _ => CalloutPopup
            },
            _ => part.Geometry is Geometry.Connector ? CalloutConnector :
                part.IsCalloutPopup() && part.Layout is not Layout.Proxy ? CalloutPopup :
                CalloutSourceOverlay
        };
    }

    /// The next z-index above the highest sibling in `band`, or the band's first slot
    /// when no sibling sits in it.
    public static int NextInBand(IEnumerable<IVisual> siblings, int band)
    {
        // Starting one below the first slot makes an empty band return FirstSlot; siblings outside
        // the band are ignored.
        int top = FirstSlot(band) - 1;
        foreach (IVisual s in siblings)
            if (BandOf(s.ZIndex) == band && s.ZIndex > top)
                top = s.ZIndex;

        return top + 1;
    }
}
