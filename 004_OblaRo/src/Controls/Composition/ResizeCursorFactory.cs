/*
 * Builds and caches the mouse cursors for resize and move handles, drawn as black arrowheads with
 * a white outline. GetCursor looks them up in a cache keyed by direction, the target's DPI and the
 * global UI scale. On a miss, Build places a glyph Path inside a scaled Grid and turns it into a
 * cursor with ToCursor. BuildArrows supplies the glyph by rotating a horizontal pair of arrowheads
 * about the glyph centre, and BuildFourWayArrows supplies the move glyph. Brushes and geometries
 * are frozen so that one instance can be shared by every cursor that is built.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using OblaRo.Extensions;
using OblaRo.Spatial;
using Point = System.Windows.Point;
using Thickness = System.Windows.Thickness;
using Vector = System.Windows.Vector;

namespace OblaRo.Controls.Composition;

internal static class ResizeCursorFactory
{
    /********************************************************************/
    private const double GlyphSize = 18;
    private const double TipInset = 1;
    /// <summary>
    /// The centre of the 18-unit glyph box, 9, which is both the rotation pivot and the point the
    /// arrowheads are placed from.
    /// </summary>
    private const double Mid = GlyphSize / 2;

    /// <summary>
    /// Right and bottom margins of GlyphSize make the Path's layout slot 36 by 36 DIPs, with the
    /// glyph in the top-left quarter.
    /// </summary>
    private static readonly Thickness GlyphMargin = new (0, 0, GlyphSize, GlyphSize);

    private static readonly Brush ArrowFill = CreateFrozen (Color.FromRgb (0, 0, 0));
    private static readonly Brush ArrowOutline = CreateFrozen (Color.FromRgb (255, 255, 255));

    /// <summary>
    /// Entries are never evicted. One entry is added for each distinct combination of direction,
    /// DPI and UI scale that is requested.
    /// </summary>
    private static readonly Dictionary<CursorKey, Cursor> _cache = [];

    /********************************************************************/
    public static Cursor? GetCursor (ResizeCursorDirection direction, Visual target)
    {
        // The DPI is read from the target visual, so the same direction gets separate cursors on
        // monitors with different DPI.
        var dpi = VisualTreeHelper.GetDpi (target).ToVector();
        var uiScale = Globals.UIScale;
        var key = new CursorKey (direction, dpi.X, dpi.Y, uiScale);

        if (_cache.TryGetValue (key, out var cached))
            return cached;

        var cursor = Build (direction, dpi, uiScale);

        // A null result is not cached, so the next call with the same key tries to build the
        // cursor again.
        if (cursor is not null)
            _cache [key] = cursor;

        return cursor;
    }

    /********************************************************************/
    /// <remarks>
    /// The glyph is built in DIPs and then scaled by the application's
    /// <c>UIScale</c> via a LayoutTransform on the rendering element.
    /// </remarks>
    private static Cursor? Build (ResizeCursorDirection direction, OblaRo.Spatial.Vector dpi, float uiScale)
    {
        // The scale goes on the container, so the glyph keeps its 18-unit coordinates and only its
        // rendered size changes. For example, a UIScale of 1.5 gives a 27-DIP glyph.
        var grid = new Grid
        {
            LayoutTransform = new ScaleTransform ((double) uiScale, (double) uiScale)
        };

        grid.Children.Add (CreateGlyph (direction));

        return grid.ToCursor (dpi);
    }

    /********************************************************************/
    private static Path CreateGlyph (ResizeCursorDirection direction)
    {
        // The All direction gets its own four-head glyph. Every other direction reuses the
        // two-head glyph rotated by AngleFor.
        var geometry = direction == ResizeCursorDirection.All
            ? BuildFourWayArrows()
            : BuildArrows (AngleFor (direction));

        // Layout rounding and pixel snapping are turned off so the scaled and rotated arrowheads
        // keep fractional positions instead of snapping to whole pixels.
        return new Path
        {
            Data = geometry,
            Fill = ArrowFill,
            Stroke = ArrowOutline,
            StrokeThickness = 1,
            StrokeLineJoin = PenLineJoin.Round,
            Width = GlyphSize,
            Height = GlyphSize,
            Margin = GlyphMargin,
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Top,
            SnapsToDevicePixels = false,
            UseLayoutRounding = false
        };
    }

    /********************************************************************/
    /// <summary>
    /// Maps a resize direction to the rotation, in degrees, applied to the
    /// horizontal double-headed arrow.
    /// </summary>
    private static double AngleFor (ResizeCursorDirection direction) => direction switch
    {
        ResizeCursorDirection.Vertical      => 90,
        ResizeCursorDirection.DiagonalNwSe  => 45,
        ResizeCursorDirection.DiagonalNeSw  => 135,
        _                                   => 0
    };

    /********************************************************************/
    private static Geometry BuildArrows (double angle)
    {
        var geometry = new StreamGeometry();
        using (var ctx = geometry.Open())
        {
            // Two opposite heads with no shaft between them. With length 6 and half-width 3.5, the
            // right head has its tip at (17,9) and its base corners at (11,12.5) and (11,5.5).
            AddArrowHead (ctx, new Vector (-1, 0), 6, 3.5);
            AddArrowHead (ctx, new Vector (1, 0), 6, 3.5);
        }

        // Rotating about (Mid, Mid) keeps the pair centred. A turn of 45 degrees points the heads
        // at the top-left and bottom-right corners, and 135 points them at the top-right and
        // bottom-left.
        geometry.Transform = new RotateTransform (angle, Mid, Mid);
        geometry.Freeze();

        return geometry;
    }

    /********************************************************************/
    /// <summary>
    /// Builds the four-way move glyph: four arrowheads pointing outward
    /// from the centre, slightly smaller than the two-way resize arrows.
    /// </summary>
    private static Geometry BuildFourWayArrows()
    {
        var geometry = new StreamGeometry();
        using (var ctx = geometry.Open())
        {
            AddArrowHead (ctx, new Vector (-1, 0), 5, 2.5);
            AddArrowHead (ctx, new Vector (1, 0), 5, 2.5);
            // The vertical pair places the upward tip at (9,1) with its base at y = 6, and the
            // downward tip at (9,17).
            AddArrowHead (ctx, new Vector (0, -1), 5, 2.5);
            AddArrowHead (ctx, new Vector (0, 1), 5, 2.5);
        }

        geometry.Freeze();

        return geometry;
    }

    /********************************************************************/
    /// <summary>
    /// Appends a triangular arrowhead pointing along <paramref name="direction"/>
    /// with its tip one unit inside the edge of the glyph box.
    /// </summary>
    private static void AddArrowHead (StreamGeometryContext ctx, Vector direction, double length, double halfWidth)
    {
        // The tip lies Mid - TipInset = 8 units from the centre along direction. The 1-unit inset
        // leaves room inside the box for the half-stroke of the round-joined outline at the tip.
        var tip = new Point (Mid, Mid) + direction * (Mid - TipInset);
        var back = tip - direction * length;
        // perp is direction turned a quarter turn and serves as the axis along which the base is
        // widened.
        var perp = new Vector (-direction.Y, direction.X);

        // isClosed joins the last point back to the tip, so the three points form a filled and
        // outlined triangle.
        ctx.BeginFigure (tip, isFilled: true, isClosed: true);
        ctx.LineTo (back + perp * halfWidth, isStroked: true, isSmoothJoin: false);
        ctx.LineTo (back - perp * halfWidth, isStroked: true, isSmoothJoin: false);
    }

    /********************************************************************/
    private static SolidColorBrush CreateFrozen (Color color)
    {
        var brush = new SolidColorBrush (color);
        brush.Freeze();

        return brush;
    }

    /********************************************************************/
    private readonly record struct CursorKey (ResizeCursorDirection Direction, float DpiX, float DpiY, float UIScale);
}
