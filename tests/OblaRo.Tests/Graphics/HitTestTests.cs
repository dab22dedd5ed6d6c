/*
 * Checks how a composed frame maps points on the 1920 by 1080 pixel surface to visuals. HitTest
 * returns the topmost visual under a point or null, and HitTestRegion returns the visuals a
 * polygon crosses. Scenes come from the shared SceneFrames helpers, and points given in a visual's
 * own geometry go through its SurfaceTransform first.
 */
using OblaRo.Graphics;
using OblaRo.Graphics.Composition;
using OblaRo.Graphics.Interaction;
using OblaRo.Spatial;
using static OblaRo.Tests.Graphics.SceneFrames;

namespace OblaRo.Tests.Graphics;

public class HitTestTests
{
    /// <summary>
    /// A 4-unit black stroke with no fill, so only the outline can be hit.
    /// </summary>
    static readonly Style Outline = new()
    {
        Stroke = new Stroke(new Brush.SolidColor(Colors.Black), 4f),
    };

    [Fact]
    public void TheTopmostVisualUnderThePointerIsHit()
    {
        var below = Node(new Layout.Anchored(new Extent(0, 0, 0.5f, 0.5f)));
        var above = Node(new Layout.Anchored(new Extent(0.25f, 0.25f, 0.5f, 0.5f)));
        var frame = Compose(Root(below, above));

        // below spans 0–960 by 0–540 px and above spans 480–1440 by 270–810. The point (700, 400)
        // lies in both and goes to above, the later sibling, while (100, 100) lies only in below.
        Assert.Same(above, frame.HitTest(new Point(700, 400)));
        Assert.Same(below, frame.HitTest(new Point(100, 100)));
        Assert.Null(frame.HitTest(new Point(1800, 1000)));
    }

    [Fact]
    public void AStrokeOnlyShapeIsHitOnItsOutlineNotInside()
    {
        var ring = Node(new Layout.Anchored(new Extent(0, 0, 1, 1)), new Geometry.Rectangle(new Extent(100, 100, 400, 300)), Outline);
        var frame = Compose(Root(ring));
        var toSurface = frame.GetLayout(ring.Id).SurfaceTransform;

        // (101, 250) sits one unit inside the rectangle's left edge, within the stroke. (300, 250)
        // is in the unfilled interior and hits nothing.
        Assert.Same(ring, frame.HitTest(toSurface.Transform(new Point(101, 250))));
        Assert.Null(frame.HitTest(toSurface.Transform(new Point(300, 250))));
    }

    [Fact]
    public void AnOverlayFillingAFittedPictureIsHitWhereThePictureIs()
    {
        var overlay = Node(Layout.Inherited.Instance);
        var picture = Node(new Layout.Fit { ScaleMode = ScaleMode.Proportional, HorizontalAlign = HorizontalAlign.Center, VerticalAlign = VerticalAlign.Middle },
            new Geometry.Rectangle(new Extent(100, 100, 200, 100)), children: [overlay]);
        var frame = Compose(Root(picture));
        var toSurface = frame.GetLayout(picture.Id).SurfaceTransform;

        // The picture's geometry starts at (100, 100); the overlay covers it, not the picture's origin.
        Assert.Same(overlay, frame.HitTest(toSurface.Transform(new Point(250, 175))));
    }

    [Fact]
    public void TheInsetBandReachesChromeOnly()
    {
        var content = Node(Layout.Inherited.Instance);
        // ZIndex -1 puts the chrome behind the content, so the content wins wherever both cover a
        // point.
        var chrome = Node(Layout.Inherited.Instance) with { IsChrome = true, ZIndex = -1 };
        var panel = Node(new Layout.Anchored(new Extent(0, 0, 0.5f, 0.5f)), children: [chrome, content]) with { ContentInset = 40 };
        var frame = Compose(Root(panel));

        // 40 units of inset are about 55 px; the band point falls through to the chrome behind.
        Assert.Same(chrome, frame.HitTest(new Point(20, 20)));
        // (300, 300) lies inside the inset, where the content covers the chrome.
        Assert.Same(content, frame.HitTest(new Point(300, 300)));
    }

    [Fact]
    public void ALassoSelectsTheShapesItCrosses()
    {
        var inside = Node(new Layout.Anchored(new Extent(0.1f, 0.1f, 0.1f, 0.1f)));
        var crossed = Node(new Layout.Anchored(new Extent(0.3f, 0.1f, 0.2f, 0.1f)));
        var outside = Node(new Layout.Anchored(new Extent(0.8f, 0.8f, 0.1f, 0.1f)));
        var frame = Compose(Root(inside, crossed, outside));
        // The lasso spans 100 to 700 px across and 50 to 250 px down. inside (192–384 by 108–216)
        // lies wholly within it, crossed (576–960 across) straddles its right edge, and outside
        // starts at 1536.
        Point[] lasso = [new(100, 50), new(700, 50), new(700, 250), new(100, 250)];

        // The predicate limits candidates to visuals with anchored layouts; the expected ids
        // follow the order in which the children were added.
        var selected = frame.HitTestRegion(lasso, v => v.Layout is Layout.Anchored);

        Assert.Equal(new[] { inside.Id, crossed.Id }, selected.Select(v => v.Id));
    }
}
