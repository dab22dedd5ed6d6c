/*
 * Checks where Compose places visuals on the 1920 by 1080 surface for each layout kind, reading
 * SurfaceBounds in pixels and LocalBounds in scene units. The asserted numbers imply a scene 1408
 * units wide and 792 high, so one unit is 1920/1408 px, about 1.36.
 */
using OblaRo.Graphics;
using OblaRo.Graphics.Composition;
using OblaRo.Spatial;
using static OblaRo.Tests.Graphics.SceneFrames;

namespace OblaRo.Tests.Graphics;

public class LayoutTests
{
    /// <summary>
    /// Layout runs in floats, so comparisons allow a hundredth of a pixel.
    /// </summary>
    static void Near(float expected, float actual) => Assert.Equal(expected, actual, 0.01f);

    [Fact]
    public void AnchoredBoundsAreFractionsOfTheParent()
    {
        var right = Node(new Layout.Anchored(new Extent(0.5f, 0f, 0.5f, 1f)));
        var corner = Node(new Layout.Anchored(new Extent(0f, 0.5f, 0.5f, 0.5f)));
        // The child is attached with a with-copy that keeps right's id, and it is this copy that
        // Root receives.
        right = right with { Children = [corner] };

        var frame = Compose(Root(right));

        // right takes the half starting at 0.5 across, 960 px wide and full height. corner takes
        // the lower-left quarter of right, so it starts 960 across and 540 down and is 480 wide.
        var bounds = frame.GetLayout(right.Id).SurfaceBounds;
        Near(960, bounds.Left);
        Near(960, bounds.Width);
        Near(1080, bounds.Height);
        var nested = frame.GetLayout(corner.Id).SurfaceBounds;
        Near(960, nested.Left);
        Near(540, nested.Top);
        Near(480, nested.Width);
    }

    [Fact]
    public void ProportionalFitScalesByTheSmallerSideAndCentres()
    {
        var picture = Node(new Layout.Fit { ScaleMode = ScaleMode.Proportional, HorizontalAlign = HorizontalAlign.Center, VerticalAlign = VerticalAlign.Middle },
            new Geometry.Rectangle(new Extent(0, 0, 100, 50)));

        var bounds = Compose(Root(picture)).GetLayout(picture.Id).SurfaceBounds;

        // 1408/100 < 792/50, so the width fills and the 960 px high picture is centred.
        Near(0, bounds.Left);
        Near(1920, bounds.Width);
        Near(960, bounds.Height);
        // The scale of 1408/100 = 14.08 gives 50 × 14.08 = 704 units of height, which is 960 px.
        // Centring that in 1080 leaves 60 px above and below.
        Near(60, bounds.Top);
    }

    [Fact]
    public void UniformSplitSlotsAndGapsSpanTheParent()
    {
        // Slots 0 and 1 of 2 with a gap of 20. With vertical orientation they sit side by side,
        // each full height and equal in width, with the gap between them.
        var left = Node(new Layout.UniformSplit(SplitterOrientation.Vertical, 0, 2, 20f));
        var right = Node(new Layout.UniformSplit(SplitterOrientation.Vertical, 1, 2, 20f));

        var frame = Compose(Root(left, right));

        var a = frame.GetLayout(left.Id).SurfaceBounds;
        var b = frame.GetLayout(right.Id).SurfaceBounds;
        Near(0, a.Left);
        Near(1920, b.Right);
        Near(a.Width, b.Width);
        Assert.True(b.Left > a.Right);
        Near(1080, a.Height);
    }

    [Fact]
    public void ContentInsetShrinksContentButNotChrome()
    {
        var content = Node(Layout.Inherited.Instance);
        var chrome = Node(Layout.Inherited.Instance) with { IsChrome = true };
        var panel = Node(new Layout.Anchored(new Extent(0, 0, 0.5f, 0.5f)), children: [content, chrome]) with { ContentInset = 10 };

        var frame = Compose(Root(panel));

        var panelBounds = frame.GetLayout(panel.Id).LocalBounds;
        var contentBounds = frame.GetLayout(content.Id);
        // An inset of 10 takes 10 units off each side, so 20 off the width and the height. It also
        // moves the content's left edge by 10 × 1920/1408 ≈ 13.6 px.
        Near(panelBounds.Width - 20, contentBounds.LocalBounds.Width);
        Near(panelBounds.Height - 20, contentBounds.LocalBounds.Height);
        Near(frame.GetLayout(panel.Id).SurfaceBounds.Left + 10 * 1920f / 1408f, contentBounds.SurfaceBounds.Left);
        // Chrome ignores the inset and keeps the panel's full width.
        Near(panelBounds.Width, frame.GetLayout(chrome.Id).LocalBounds.Width);
    }

    [Fact]
    public void ProxyTakesTheSourceLayoutWhateverItsParent()
    {
        var source = Node(new Layout.Anchored(new Extent(0.25f, 0.25f, 0.5f, 0.5f)));
        var proxy = Node(new Layout.Proxy(source.Id));
        var holder = Node(new Layout.Anchored(new Extent(0.5f, 0, 0.5f, 1f)), children: [proxy]);

        var frame = Compose(Root(source, holder));

        // The proxy sits under a holder covering the right half, yet it gets exactly the source's
        // centred bounds.
        Assert.Equal(frame.GetLayout(source.Id).SurfaceBounds, frame.GetLayout(proxy.Id).SurfaceBounds);
    }
}
