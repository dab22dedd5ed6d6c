using OblaRo.Graphics;
using OblaRo.Graphics.Composition;
using OblaRo.Graphics.Media;
using OblaRo.Spatial;
using static OblaRo.Graphics.Layout;

namespace OblaRo.Presentation.Composition;

public static class ScrollerComposer
{
    // A bare scroller shell with no content. A negative hintIndex gives the scroller an
    // unindexed key.
    public static VisualBuilder CreateScroller(int hintIndex = -1) =>
        CreateShell(hintIndex, new Scrolling());

    // As above, but with an initial scroll offset supplied.
    public static VisualBuilder CreateScroller(int hintIndex, Range normalizedRange) =>
        CreateShell(hintIndex, new Scrolling(normalizedRange));

    /// <param name="normalizedRange">the scroller's initial scroll position along each axis.</param>
    public static VisualBuilder CreateScroller(NavigationHint hint, int hintIndex, Range normalizedRange)
    {
        // The key comes from hintIndex, not from the hint itself, so a negative index yields an
        // unindexed key even when media is attached.
        var scroller = CreateShell(hintIndex, new Scrolling(normalizedRange));
        scroller.AddChild(CreateMediaContent(hint.Media));
        return scroller;
    }

    // Model media fills its layout bounds; any other media is drawn rotated, clipped to its
    // own content and fitted to its slot.
    public static VisualBuilder CreateMediaContent(MediaDescriptor media) =>
        media is MediaDescriptor.Model
            ? new VisualBuilder(SemanticKeys.Media(media))
            {
                Style = new Style { Fill = new Brush.Content() },
                Geometry = new Geometry.LayoutBounds(),
                HitPolicy = HitTestPolicy.None,
                Layout = Anchored.Full,
            }
            : new VisualBuilder(SemanticKeys.Media(media))
            {
                Style = new Style
                {
                    Fill = new Brush.Content { Rotation = new Angle(media.GetRotationDegrees()) },
                },
                Geometry = new Geometry.Content(),
                ClippingMask = new Geometry.Content(),
                Layout = new Fit(),
            };

    /// <summary>
    /// Every scroller clips to its layout bounds, so scrolled content stays inside the viewport. An
    /// index of zero still gets an indexed key; only negative values fall back to the unindexed
    /// one.
    /// </summary>
    private static VisualBuilder CreateShell(int hintIndex, Scrolling layout) =>
        new(hintIndex >= 0 ? SemanticKeys.Scroller(hintIndex) : SemanticKeys.Scroller())
        {
            Layout = layout,
            ClipToLayoutBounds = true,
        };
}
