/*
 * Extension methods that draw the program's geometry, text, fills, strokes, underlays, backdrop
 * effects and reveal clips onto a SkiaSharp canvas. DrawGeometry is the hub: most fill, stroke,
 * underlay and arrowhead helpers build an SKPaint and hand the shape to it, and it picks the
 * canvas primitive for the geometry kind. Blur and pixelate share one pattern: region paths are
 * gathered into a disposable RegionPaths, the canvas is clipped by them, a save layer with a
 * backdrop image filter reworks the pixels already drawn, and an optional tint follows. Helpers
 * that change the matrix or clip for their own drawing bracket it with Save and Restore or
 * SKAutoCanvasRestore, while ClipReveal leaves its clip on the canvas for the caller. Parsed SVG
 * paths live in one static cache shared by all calls.
 */
using System.Collections.Concurrent;
using System.Collections.Immutable;
using SkiaSharp;
using OblaRo.Graphics;
using static OblaRo.Graphics.Geometry;
using OblaRo.Graphics.Text;
using OblaRo.Spatial;
using Vector = OblaRo.Spatial.Vector;

namespace OblaRo.Graphics.Rendering;

public static class SKCanvasExtensions
{
    /// <summary>
    /// Stretches the text to fill its bounds exactly. The font's natural width and line height
    /// (descent minus ascent) are measured, and the canvas is scaled by bounds over measured size.
    /// For example, text measuring 50 by 20 in a 100 by 30 box is scaled by 2 horizontally and 1.5
    /// vertically. Empty text or a font with no height draws nothing, which also keeps the
    /// divisions away from zero.
    /// </summary>
    public static void DrawText(this SKCanvas canvas, TextBoundary boundary, SKPaint paint)
    {
        var format = boundary.Format;
        // The font is built from the format on each call and disposed when the method returns.
        using var font = format.ToSKFont();
        var metrics = font.Metrics;

        var measuredWidth = font.MeasureText(boundary.Text);
        var measuredHeight = metrics.Descent - metrics.Ascent;
        if (measuredWidth <= 0 || measuredHeight <= 0)
            return;

        // Save and the matching Restore keep the translate and scale local to this text.
        canvas.Save();
        canvas.Translate(boundary.Bounds.X, boundary.Bounds.Y);
        canvas.Scale(
            boundary.Bounds.Width / measuredWidth,
            boundary.Bounds.Height / measuredHeight);

        // Ascent is negative (above the baseline), so its negation places the baseline where the
        // tallest glyph top lands at y = 0 of the box.
        var baseline = -metrics.Ascent;
        if (format.IsUnderlined || format.IsStrikeThrough)
            canvas.DrawDecoratedText(boundary.Text, baseline, measuredWidth, format, font, metrics, paint);
        else
            canvas.DrawText(boundary.Text, 0, baseline, font, paint);

        canvas.Restore();
    }

    // The glyphs and decorations are unioned into one path; when that fails, the text and the
    // decorations are drawn separately.
    static void DrawDecoratedText(this SKCanvas canvas, string text, float baseline, float width, TextFormat format, SKFont font, SKFontMetrics metrics, SKPaint paint)
    {
        // Decorations are built at the unscaled font size, and the canvas scale set in DrawText
        // stretches them together with the glyphs.
        using var decorations = new SKPath();
        if (format.IsUnderlined)
        {
            // UnderlinePosition is an offset below the baseline. When the font reports none,
            // size/11 is used, e.g. 2 units for a 22-unit font, and the thickness falls back to
            // size/14, about 1.57.
            var position = metrics.UnderlinePosition ?? font.Size / 11f;
            var thickness = metrics.UnderlineThickness is > 0f ? (float)metrics.UnderlineThickness : font.Size / 14f;
            decorations.AddRect(DecorationBand(baseline + position, thickness, width));
        }

        if (format.IsStrikeThrough)
        {
            // Strikeout sits above the baseline, hence the negative offsets: the font's own
            // position, else half the x-height, else a quarter of the size. Thickness falls back
            // from strikeout to underline thickness to size/14.
            var position = metrics.StrikeoutPosition ?? (metrics.XHeight > 0 ? -metrics.XHeight / 2f : -font.Size / 4f);
            var thickness = metrics.StrikeoutThickness is > 0f ? (float)metrics.StrikeoutThickness : metrics.UnderlineThickness is > 0f ? (float)metrics.UnderlineThickness : font.Size / 14f;
            decorations.AddRect(DecorationBand(baseline + position, thickness, width));
        }

        using var glyphs = font.GetTextPath(text, new SKPoint(0, baseline));
        using var result = new SKPath();
        // An empty glyph path, such as all-whitespace text, skips the union, so the separate draw
        // below still paints the decorations.
        if (!glyphs.IsEmpty && glyphs.Op(decorations, SKPathOp.Union, result))
        {
            canvas.DrawPath(result, paint);
            return;
        }

        canvas.DrawText(text, 0, baseline, font, paint);
        canvas.DrawPath(decorations, paint);
    }

    /// <summary>
    /// Builds a full-width horizontal band centred on the given y; a centre of 10 with thickness 2
    /// spans y 9 to 11.
    /// </summary>
    static SKRect DecorationBand(float centre, float thickness, float width) =>
        new(0, centre - thickness / 2f, width, centre + thickness / 2f);

    /// <summary>
    /// Picks the canvas primitive for each geometry kind. The rounded-rectangle case must stay
    /// above the plain one, because both match Rectangle. Kinds not listed draw nothing, and the
    /// paint decides between fill and stroke.
    /// </summary>
    public static void DrawGeometry(this SKCanvas canvas, Geometry geometry, Style style, SKPaint paint)
    {
        switch (geometry)
        {
            case Ellipse { Bounds: var e }:
                canvas.DrawOval(e.ToSKRect(), paint);
                break;
            case Line line:
                // Only a head arrowhead leads to the polygon route; a tail-only decoration draws a
                // plain line.
                if (style.LineDecorations.Head is LineDecoration.Arrowhead)
                    canvas.DrawDecoratedGeometry(line, style, paint);
                else
                    canvas.DrawLine(line.Head.X, line.Head.Y, line.Tail.X, line.Tail.Y, paint);
                break;
            case Geometry.Polygon or Geometry.Polyline or Geometry.RectangleUnion:
                using (var path = geometry.ToSkPath())
                    canvas.DrawPath(path, paint);
                break;
            case Rectangle { CornerRadius.IsEmpty: false } rect:
                canvas.DrawRoundRect(rect.Bounds.Left, rect.Bounds.Top,
                    rect.Bounds.Width, rect.Bounds.Height,
                    rect.CornerRadius.Width, rect.CornerRadius.Height, paint);
                break;
            case Rectangle { } rect:
                canvas.DrawRect(rect.Bounds.Left, rect.Bounds.Top, rect.Bounds.Width, rect.Bounds.Height, paint);
                break;
            case TextBoundary textBoundary:
                canvas.DrawText(textBoundary, paint);
                break;
            case TriangleStrip triangleStrip:
                using (var path = triangleStrip.ToSKPath())
                    canvas.DrawPath(path, paint);
                break;
            case Geometry.Path path:
                canvas.DrawSvg(path, paint);
                break;
        }
    }

    // Parsing an SVG path allocates, so parsed paths are cached against their source string.
    // Paths are treated as immutable afterwards.
    static readonly ConcurrentDictionary<string, SKPath> SvgPaths = new();

    /// <summary>
    /// Fits the parsed path's tight bounds onto the geometry's bounds. The canvas translates to the
    /// target corner, scales, then shifts the source origin to zero; these transforms apply to the
    /// path in reverse order. For example, source x 10..30 drawn into target x 50..150 scales by 5
    /// and maps 10 to 50 and 30 to 150.
    /// </summary>
    static void DrawSvg(this SKCanvas canvas, Geometry.Path svg, SKPaint paint)
    {
        // A null parse result is cached as well, so such data returns early on every call without
        // being parsed again. This class never removes entries.
        var path = SvgPaths.GetOrAdd(svg.Data!, SKPath.ParseSvgPathData);
        if (path is null || path.IsEmpty)
            return;

        var source = path.TightBounds;
        // A path that is flat in either direction, such as a horizontal or vertical line, has no
        // extent to scale from and is skipped.
        if (source.Width <= 0 || source.Height <= 0)
            return;

        var target = svg.Bounds;
        canvas.Save();
        canvas.Translate(target.Left, target.Top);
        canvas.Scale(target.Width / source.Width, target.Height / source.Height);
        canvas.Translate(-source.Left, -source.Top);
        canvas.DrawPath(path, paint);
        canvas.Restore();
    }

    /// <summary>
    /// Unions the strip's triangles into one path that the caller owns and must dispose. Each
    /// triangle uses points i, i+1 and i+2, so n points give n - 2 triangles. Fewer than three
    /// points yield an empty path.
    /// </summary>
    static SKPath ToSKPath(this Geometry.TriangleStrip vertices)
    {
        if (vertices.Points.Length < 3)
            return new SKPath();

        SKPath? combined = null;
        for (var i = 0; i < vertices.Points.Length - 2; i++)
        {
            var v0 = vertices.Points[i];
            var v1 = vertices.Points[i + 1];
            var v2 = vertices.Points[i + 2];

            using var triangle = ToSKPath(v0, v1, v2);
            if (combined is null)
            {
                // The triangle is copied because its path is disposed at the end of each
                // iteration.
                combined = new SKPath(triangle);
                continue;
            }

            using var result = new SKPath();
            // If the union fails, the combined path stays as it was and that triangle is left out.
            if (combined.Op(triangle, SKPathOp.Union, result))
            {
                combined.Dispose();
                combined = new SKPath(result);
            }
        }

        return combined ?? new SKPath();
    }

    /// <summary>
    /// Returns a closed triangle path that the caller disposes.
    /// </summary>
    static SKPath ToSKPath(Point a, Point b, Point c)
    {
        var path = new SKPath();
        path.MoveTo(a.ToSKPoint());
        path.LineTo(b.ToSKPoint());
        path.LineTo(c.ToSKPoint());
        path.Close();
        return path;
    }

    /// <summary>
    /// Builds the arrowheads as one polygon filled with the stroke brush, in place of a plain line.
    /// Vectors run from Head to Tail, so the head arrow points back at Head. Its wings are offset
    /// forward along the shaft and sideways by the arrow width.
    /// </summary>
    static void DrawDecoratedGeometry(this SKCanvas canvas, Geometry.Line line, Style style, SKPaint paint)
    {
        if (style.LineDecorations.Head is not LineDecoration.Arrowhead joint)
        {
            canvas.DrawLine(line.Head.X, line.Head.Y, line.Tail.X, line.Tail.Y, paint);
            return;
        }

        var dirVector = line.Tail - line.Head;
        var dirLength = dirVector.Length;
        var dirUnit = new Vector(dirVector.X / dirLength, dirVector.Y / dirLength);
        var perpUnit = new Vector(-dirUnit.Y, dirUnit.X);

        // The arrowhead's dimensions are multiples of the stroke thickness.
        var baseWidth = style.Stroke.Thickness;
        // Scales below 1 are raised to 1, and the length cap is at most the whole line. Example:
        // thickness 4, LengthScale 3 and WidthScale 2 give a head 12 long and 8 wide. On a 20-unit
        // line with MaxLengthPercent 0.5 the cap is 10, so the head becomes 10 long and 8 × 10/12
        // ≈ 6.67 wide.
        var widthFactor = Math.Max(1, joint.WidthScale);
        var lengthFactor = Math.Max(1, joint.LengthScale);

        var jointLength = baseWidth * lengthFactor;
        var jointWidth = baseWidth * widthFactor;
        var maxPercent = Math.Min(1, joint.MaxLengthPercent);
        var maxLength = dirLength * maxPercent;
        if (maxLength < jointLength)
        {
            // Scale the joint down proportionally to the line being drawn.
            jointWidth *= maxLength / jointLength;
            jointLength = maxLength;
        }

        var maxOffset = perpUnit * jointWidth;
        var forwardOffset = dirUnit * jointLength;
        // The notch point lies along the shaft at (1 - IndentRatio) of the head length. With
        // length 12 and IndentRatio 0.25 it sits 9 units in from the tip, which gives a swept-back
        // head.
        var innerOffset = forwardOffset * (1 - joint.IndentRatio);

        var vertices = new List<Point>();
        var tip = line.Head;
        var beginTail = line.Tail;
        // With arrows at both ends the outline runs tip, one wing, notch, along the shaft to the
        // tail's notch, round the tail's arrowhead, and back over the same shaft points to the
        // head's other wing.
        if (style.LineDecorations.Tail is LineDecoration.Arrowhead)
        {
            vertices.AddRange(
            [
                tip,
                tip + forwardOffset + maxOffset,
                tip + innerOffset,
                beginTail - innerOffset,
                beginTail - forwardOffset + maxOffset,
                beginTail,
                beginTail - forwardOffset - maxOffset,
                beginTail - innerOffset,
                tip + innerOffset,
                tip + forwardOffset - maxOffset
            ]);
        }
        else
        {
            // A single arrowhead: the polygon runs from the tip along the shaft to the tail.
            if (style.Stroke.JointStyle is StrokeJointStyle.Circular)
            {
                // With a circular joint, the tail is extended by half the stroke width to cover the round cap.
                var strokeExtension = baseWidth / 2;
                // Pushes the tail outward along the tip-to-tail direction; a thickness of 6 moves
                // it 3 units. A zero-length line is left alone so the division by its length
                // cannot hit zero.
                var ddx = beginTail.X - tip.X;
                var ddy = beginTail.Y - tip.Y;
                var len = MathF.Sqrt(ddx * ddx + ddy * ddy);
                if (len > float.Epsilon)
                {
                    var extX = ddx / len * strokeExtension;
                    var extY = ddy / len * strokeExtension;
                    beginTail = new Point(beginTail.X + extX, beginTail.Y + extY);
                }
            }

            // Single head: tip, wing, notch, out to the tail and back to the notch, then the other
            // wing.
            vertices.AddRange(
            [
                tip,
                tip + forwardOffset + maxOffset,
                tip + innerOffset,
                beginTail,
                tip + innerOffset,
                tip + forwardOffset - maxOffset
            ]);
        }

        // Reverses the vertex order, and so the polygon's winding, when the tip lies above the
        // tail in canvas coordinates.
        if (tip.Y < beginTail.Y)
            vertices.Reverse();

        var head = new Geometry.Polygon([.. vertices]);
        // The stroke brush becomes the fill and decorations are cleared, so the polygon is painted
        // as a solid shape with no further arrowheads.
        var decoratedStyle = style with { Fill = style.Stroke.Brush, LineDecorations = LineDecorations.None };

        // A fresh paint is built from the adjusted style; the paint passed in is not used for the
        // polygon.
        using var paintFill = SKPaintExtensions.ToSKPaint(decoratedStyle);
        canvas.DrawGeometry(head, decoratedStyle, paintFill);
    }

    /// <summary>
    /// Draws nothing for thicknesses of 0.01 or less. A linear-gradient stroke brush gets a shader
    /// fitted to the geometry with clamped edges; other brushes keep whatever ToSKPaintStroke set.
    /// </summary>
    public static void DrawGeometryStroke(this SKCanvas canvas, Geometry geometry, Style style)
    {
        if (style.Stroke.Thickness <= 0.01)
            return;

        using var paint = style.ToSKPaintStroke();
        // The shader is disposed when the method returns, after the draw that uses it.
        using var shader = style.Stroke.Brush is Brush.LinearGradient gradient
            ? new SkiaContent.LinearGradient(gradient, SKShaderTileMode.Clamp).ToSkShader(geometry) : null;
        if (shader is not null)
            paint.Shader = shader;
        canvas.DrawGeometry(geometry, style, paint);
    }
    
    /// <summary>
    /// Single-geometry form that wraps the geometry in a one-item list.
    /// </summary>
    public static void DrawBlur(this SKCanvas canvas, Geometry geometry, Geometry? parentGeometry,
        Brush.Blur backdrop, Style style, float opacity = 1f
    ) => canvas.DrawBlur([geometry], parentGeometry, backdrop, style, opacity);

    /// <summary>
    /// Blurs what is already on the canvas inside the regions, or inside the parent minus the
    /// regions when Invert is set, then lays an optional tint over the same area. Regions with
    /// empty bounds are dropped, and if none remain nothing is drawn.
    /// </summary>
    public static void DrawBlur(this SKCanvas canvas, IReadOnlyList<Geometry> regions, Geometry? parentGeometry,
        Brush.Blur backdrop, Style style, float opacity = 1f)
    {
        using var regionPaths = RegionPaths.Create(regions);
        if (regionPaths.IsEmpty)
            return;

        // The blur sigma is measured in device space, using the scale factor of the current matrix.
        var matrix = canvas.TotalMatrix;
        // Square root of the absolute determinant of the matrix's 2×2 part. A uniform scale by 2
        // gives a determinant of 4 and a scale of 2; a pure rotation gives 1.
        var scale = MathF.Sqrt(MathF.Abs(matrix.ScaleX * matrix.ScaleY - matrix.SkewX * matrix.SkewY));

        // Opacity also scales the radius, so a half-faded effect blurs half as much. Radius 10 at
        // scale 2 and opacity 0.5 gives a sigma of 10.
        var sigma = backdrop.BlurRadius * scale * opacity;
        if (sigma > 0.01f)
        {
            // Taken before the matrix is reset, since it maps the parent bounds through the
            // current matrix.
            var contentBounds = canvas.GetContentBounds(parentGeometry);

            canvas.Save();
            // The clip is set while the normal matrix is in force, so region paths are read in
            // local coordinates.
            canvas.ClipToRegion(regionPaths, parentGeometry, backdrop.Invert);

            // The backdrop blur is drawn with an identity matrix and cropped to the device-space
            // content bounds.
            SkiaSharp.SKCanvas kept = canvas;
            // SaveLayer with a backdrop filter starts the layer from a blurred copy of the pixels
            // under the clip. The first Restore composites it back, and the second undoes the clip
            // and the identity matrix. Mirror tiling fills samples beyond the crop rect with
            // reflected content rather than transparency.
            kept.SetMatrix(SKMatrix.CreateIdentity());
            using var filter = SKImageFilter.CreateBlur(sigma, sigma,
                SKShaderTileMode.Mirror, null, contentBounds);
            var saveLayerRec = new SKCanvasSaveLayerRec { Backdrop = filter };
            canvas.SaveLayer(in saveLayerRec);
            canvas.Restore();
            canvas.Restore();
        }

        // Tint overlay. The tint colour is multiplied by Opacity * opacity.
        var tint = backdrop.Tint.MultiplyOpacity(style.Opacity * opacity).ToSKColor();
        // The tint is applied even when the blur was too small to run, and is skipped only when it
        // ends up fully transparent.
        if (tint.Alpha > 0)
        {
            canvas.Save();
            canvas.ClipToRegion(regionPaths, parentGeometry, backdrop.Invert);
            using var tintPaint = new SKPaint
            {
                Color = tint,
                BlendMode = style.BlendMode.ToSKBlendMode(),
                Style = SKPaintStyle.Fill,
                IsAntialias = true,
            };
            // LocalClipBounds is the bounding rect of the current clip, so this rect, cut down by
            // the region clip, paints exactly the clipped area.
            canvas.DrawRect(canvas.LocalClipBounds, tintPaint);
            canvas.Restore();
        }
    }

    public static void DrawPixelate(this SKCanvas canvas, Geometry geometry, Geometry? parentGeometry,
        Brush.Pixelate pixelate, Style style, float opacity = 1f
    ) => canvas.DrawPixelate([geometry], parentGeometry, pixelate, style, opacity);

    /// <summary>
    /// Pixelates what is already drawn inside the regions, using cells of CellSize local units
    /// shrunk by opacity, then adds the tint as DrawBlur does. Pixelation runs only when a cell
    /// covers more than one device pixel and the matrix can be inverted.
    /// </summary>
    public static void DrawPixelate(this SKCanvas canvas, IReadOnlyList<Geometry> regions, Geometry? parentGeometry,
        Brush.Pixelate pixelate, Style style, float opacity = 1f)
    {
        using var regionPaths = RegionPaths.Create(regions);
        if (regionPaths.IsEmpty)
            return;

        // The scale factor of the current matrix converts the cell size into device space.
        var matrix = canvas.TotalMatrix;
        var scale = MathF.Sqrt(MathF.Abs(matrix.ScaleX * matrix.ScaleY - matrix.SkewX * matrix.SkewY));

        // For example, CellSize 8 at opacity 0.5 gives 4-unit cells; under a 2× matrix that is 8
        // device pixels.
        var cell = pixelate.CellSize * opacity;
        var screenCell = cell * scale;

        if (screenCell > 1f && matrix.TryInvert(out var inverse))
        {
            var contentBounds = canvas.GetContentBounds(parentGeometry);

            canvas.Save();
            canvas.ClipToRegion(regionPaths, parentGeometry, pixelate.Invert);

            // The backdrop filter is drawn with an identity matrix; its rects are in device space.
            SkiaSharp.SKCanvas kept = canvas;
            kept.SetMatrix(SKMatrix.CreateIdentity());
            var deviceClip = canvas.DeviceClipBounds;
            var deviceVisible = SKRect.Create(deviceClip.Left, deviceClip.Top, deviceClip.Width, deviceClip.Height);
            // Two cells of margin keep cells that straddle the clip edge fully sampled.
            deviceVisible.Inflate(2 * screenCell, 2 * screenCell);
            var sampleRect = SKRect.Intersect(contentBounds, deviceVisible);
            // None of the content is visible. This return also skips the tint overlay below.
            if (sampleRect.IsEmpty)
            {
                canvas.Restore();
                return;
            }

            // Only the visible part of the content is sampled, with a margin of one cell.
            var tileBounds = sampleRect;
            tileBounds.Inflate(screenCell, screenCell);
            // A non-antialiased clip to the content bounds keeps the filtered layer inside the
            // parent's device-space area.
            canvas.ClipRect(contentBounds, SKClipOperation.Intersect, false);

            // A blur of about a third of a cell softens the content before each cell is reduced to
            // one sample. The tile filter repeats the sample rect across the slightly larger tile
            // bounds.
            using var blur = SKImageFilter.CreateBlur(screenCell * 0.35f, screenCell * 0.35f,
                SKShaderTileMode.Mirror, null, contentBounds);
            using var tile = SKImageFilter.CreateTile(sampleRect, tileBounds, blur);

            // Map down to one pixel per cell and back up with nearest sampling, so each cell shows one colour.
            var backMap = SKMatrix.Concat(SKMatrix.CreateScale(1 / cell, 1 / cell), inverse);
            var snap = SKMatrix.Concat(matrix, SKMatrix.CreateScale(cell, cell));
            // Default SKSamplingOptions means nearest-neighbour sampling, so enlarged pixels keep
            // hard edges.
            using var cellAligned = SKImageFilter.CreateMatrix(in backMap, new SKSamplingOptions(), tile);
            using var filter = SKImageFilter.CreateMatrix(in snap, new SKSamplingOptions(), cellAligned);
            var saveLayerRec = new SKCanvasSaveLayerRec { Backdrop = filter };
            canvas.SaveLayer(in saveLayerRec);
            canvas.Restore();

            // Pops the clip and identity matrix set above.
            canvas.Restore();
        }

        // Tint overlay. The tint colour is multiplied by Opacity * opacity.
        var tint = pixelate.Tint.MultiplyOpacity(style.Opacity * opacity).ToSKColor();
        if (tint.Alpha > 0)
        {
            canvas.Save();
            canvas.ClipToRegion(regionPaths, parentGeometry, pixelate.Invert);
            using var tintPaint = new SKPaint
            {
                Color = tint,
                BlendMode = style.BlendMode.ToSKBlendMode(),
                Style = SKPaintStyle.Fill,
                IsAntialias = true,
            };
            canvas.DrawRect(canvas.LocalClipBounds, tintPaint);
            canvas.Restore();
        }
    }

    /// <summary>
    /// Intersects the caller's clip with the reveal shape scaled by progress, clamped to 0..1, or
    /// subtracts the shape when Invert is set. No Save is made here; the caller restores the
    /// canvas.
    /// </summary>
    public static void ClipReveal(this SKCanvas canvas, Extent bounds, Reveal reveal)
    {
        var progress = Math.Clamp(reveal.Progress, 0f, 1f);
        using var path = CreateRevealPath(bounds, reveal.Shape, progress);
        canvas.ClipPath(path, reveal.Invert ? SKClipOperation.Difference : SKClipOperation.Intersect, antialias: true);
    }

    // Ratio of a five-pointed star's inner radius to its outer radius.
    const float StarInnerRatio = 0.381966f;

    /// <summary>
    /// Builds the reveal outline around the centre of the bounds. An unlisted shape returns an
    /// empty path, which with Intersect clips everything away.
    /// </summary>
    static SKPath CreateRevealPath(Extent bounds, RevealShape shape, float progress)
    {
        var path = new SKPath();
        var centerX = bounds.Center.X;
        var centerY = bounds.Center.Y;
        // Half the diagonal, so a full reveal reaches the corners.
        var radius = MathF.Sqrt(bounds.Width * bounds.Width + bounds.Height * bounds.Height) / 2f;
        switch (shape)
        {
            case RevealShape.Circle:
                // For example, 300 × 400 bounds give a radius of 250, so progress 0.5 draws a
                // circle of radius 125.
                path.AddCircle(centerX, centerY, radius * progress);
                break;
            case RevealShape.Star:
                // The outer radius is chosen so the inner vertices sit at radius × progress.
                // Vertices alternate outer and inner every 36 degrees, starting straight up: i = 0
                // is the top point and i = 1 an inner vertex at -54 degrees.
                var outerRadius = radius * progress / StarInnerRatio;
                var innerRadius = outerRadius * StarInnerRatio;
                for (var i = 0; i < 10; i++)
                {
                    var pointRadius = (i & 1) == 0 ? outerRadius : innerRadius;
                    var angle = -MathF.PI / 2f + i * MathF.PI / 5f;
                    var point = new SKPoint(centerX + pointRadius * MathF.Cos(angle), centerY + pointRadius * MathF.Sin(angle));
                    if (i == 0)
                        path.MoveTo(point);
                    else
                        path.LineTo(point);
                }

                path.Close();
                break;
            case RevealShape.WipeRight:
                // Wipes grow from one edge by the progress fraction; a 200-wide box at progress
                // 0.25 reveals a 50-wide strip.
                path.AddRect(new SKRect(bounds.Left, bounds.Top, bounds.Left + bounds.Width * progress, bounds.Bottom));
                break;
            case RevealShape.WipeLeft:
                path.AddRect(new SKRect(bounds.Right - bounds.Width * progress, bounds.Top, bounds.Right, bounds.Bottom));
                break;
            case RevealShape.WipeUp:
                path.AddRect(new SKRect(bounds.Left, bounds.Bottom - bounds.Height * progress, bounds.Right, bounds.Bottom));
                break;
            case RevealShape.WipeDown:
                path.AddRect(new SKRect(bounds.Left, bounds.Top, bounds.Right, bounds.Top + bounds.Height * progress));
                break;
        }

        return path;
    }

    // The device clip bounds, narrowed to the device-space bounds of the parent geometry when it has any.
    static SKRect GetContentBounds(this SKCanvas canvas, Geometry? parentGeometry)
    {
        // DeviceClipBounds is an integer rect; it is copied into a float rect for the
        // intersections below.
        var deviceClip = canvas.DeviceClipBounds;
        var contentBounds = SKRect.Create(
            deviceClip.Left, deviceClip.Top, deviceClip.Width, deviceClip.Height);

        // When a parent geometry is specified, clip the sample rect to it (expressed in device space).
        if (parentGeometry is { Bounds.IsEmpty: false })
        {
            // MapRect gives the axis-aligned box around the transformed bounds, so under rotation
            // it can be larger than the parent's actual shape.
            var parentDeviceBounds = canvas.TotalMatrix.MapRect(parentGeometry.Bounds.ToSKRect());
            contentBounds = SKRect.Intersect(contentBounds, parentDeviceBounds);
        }

        return contentBounds;
    }

    /// <summary>
    /// Requires at least one path in regionPaths; callers return early when it is empty. Each call
    /// only narrows the existing clip.
    /// </summary>
    static void ClipToRegion(this SKCanvas canvas, RegionPaths regionPaths,
        Geometry? parentGeometry, bool invert)
    {
        if (invert)
        {
            // Inverted clip: clip = parent - union(regions).
            if (parentGeometry is { Bounds.IsEmpty: false })
            {
                using var parentPath = parentGeometry.ToSkPath();
                canvas.ClipPath(parentPath, SKClipOperation.Intersect, antialias: true);
            }

            // Subtracting the regions one by one gives the same clip as subtracting their union.
            // Without a parent geometry the regions are cut from the existing clip.
            foreach (var path in regionPaths.Paths)
                canvas.ClipPath(path, SKClipOperation.Difference, antialias: true);
        }
        else
        {
            // Regular clip: clip = union(regions).
            if (regionPaths.Paths.Count == 1)
            {
                canvas.ClipPath(regionPaths.Paths[0], SKClipOperation.Intersect, antialias: true);
            }
            else
            {
                // Op returns a new path or null. On null the union keeps its previous shape, and
                // that region is left out of the clip.
                var union = new SKPath(regionPaths.Paths[0]);
                try
                {
                    for (var i = 1; i < regionPaths.Paths.Count; i++)
                    {
                        var combined = union.Op(regionPaths.Paths[i], SKPathOp.Union);
                        if (combined is not null)
                        {
                            union.Dispose();
                            union = combined;
                        }
                    }

                    canvas.ClipPath(union, SKClipOperation.Intersect, antialias: true);
                }
                finally
                {
                    // Disposes whichever path is current, including when ClipPath throws.
                    union.Dispose();
                }
            }
        }
    }
    
    /// <summary>
    /// Draws a shadow or glow beneath the geometry using image filters. Nothing is drawn for empty
    /// bounds or for other underlay kinds.
    /// </summary>
    public static void DrawUnderlay(this SKCanvas canvas, Geometry geometry, Underlay underlay, Style style)
    {
        if (geometry.Bounds.IsEmpty)
            return;

        using var paint = new SKPaint { IsAntialias = true, Style = SKPaintStyle.Fill };
        switch (underlay)
        {
            case Underlay.Shadow shadow:
                // Black only gives the shape opaque coverage. The drop-shadow-only filter outputs
                // just the offset, blurred shadow in the shadow colour, multiplied by the style's
                // Opacity.
                paint.Color = SKColors.Black;
                using (var filter = SKImageFilter.CreateDropShadowOnly(
                           shadow.Offset.X, shadow.Offset.Y, shadow.Blur, shadow.Blur,
                           shadow.Color.MultiplyOpacity(style.Opacity).ToSKColor()))
                {
                    paint.ImageFilter = filter;
                    canvas.DrawGeometry(geometry, style, paint);
                }

                break;
            // Spread is truncated to whole pixels, so 2.7 dilates by 2. The filter is a blur over
            // a dilate, a blur alone, or a dilate alone; with neither, it is null and the method
            // returns without drawing.
            case Underlay.Glow glow:
                // The glow colour is multiplied by Opacity, like an ordinary fill.
                paint.Color = glow.Color.MultiplyOpacity(style.Opacity).ToSKColor();
                // Dilation spreads the glow outwards; the blur softens its edge.
                using (var dilate = glow.Spread > 0
                           ? SKImageFilter.CreateDilate((int)glow.Spread, (int)glow.Spread)
                           : null)
                using (var filter = glow.Blur > 0
                           ? dilate is null
                               ? SKImageFilter.CreateBlur(glow.Blur, glow.Blur)
                               : SKImageFilter.CreateBlur(glow.Blur, glow.Blur, dilate)
                           : dilate)
                {
                    if (filter is null)
                        return;

                    paint.ImageFilter = filter;
                    canvas.DrawGeometry(geometry, style, paint);
                }

                break;
        }
    }
    
    /// <summary>
    /// Dispatches on the resolved content kind. Empty and unlisted kinds draw nothing.
    /// </summary>
    public static void DrawGeometryFill(this SKCanvas canvas, Geometry geometry, Style style, SkiaContent fill)
    {
        if (geometry.Bounds.IsEmpty)
            return;

        switch (fill)
        {
            case SkiaContent.Empty: break;
            case SkiaContent.SolidColor solidColor: canvas.DrawGeometryFill(geometry, style, solidColor); break;
            case SkiaContent.LinearGradient linearGradient: canvas.DrawGeometryFill(geometry, style, linearGradient); break;
            case SkiaContent.Image image: canvas.DrawGeometryFill(geometry, style, image); break;
            case SkiaContent.Video video: canvas.DrawGeometryFill(geometry, style, video); break;
            case SkiaContent.Model model: canvas.DrawGeometryFill(geometry, style, model); break;
        }
    }

    static void DrawGeometryFill(this SKCanvas canvas, Geometry geometry, Style style, SkiaContent.SolidColor fill)
    {
        using var paint = style.ToSKPaintFill();
        canvas.DrawGeometry(geometry, style, paint);
    }

    /// <summary>
    /// Fills several regions with one paint in a single DrawPath. Unlike RegionPaths.Create, this
    /// method does not drop regions with empty bounds.
    /// </summary>
    public static void DrawGeometryFillUnion(this SKCanvas canvas, IReadOnlyList<Geometry> regions, Style style)
    {
        if (regions.Count == 0)
            return;

        // Union the regions first so a translucent fill doesn't double-blend at overlaps.
        var union = regions[0].ToSkPath();
        for (var i = 1; i < regions.Count; i++)
        {
            using var next = regions[i].ToSkPath();
            var combined = union.Op(next, SKPathOp.Union);
            if (combined is not null)
            {
                union.Dispose();
                union = combined;
            }
            else
            {
                // When a union fails, the region is appended unmerged so it is still filled.
                union.AddPath(next);
            }
        }

        // using (union) disposes whichever path ended up in union.
        using (union)
        using (var paint = style.ToSKPaintFill())
            canvas.DrawPath(union, paint);
    }

    /// <summary>
    /// The gradient shader is fitted to the geometry and replaces any shader the style's fill paint
    /// had.
    /// </summary>
    static void DrawGeometryFill(this SKCanvas canvas, Geometry geometry, Style style,
        SkiaContent.LinearGradient fill)
    {
        using var shader = fill.ToSkShader(geometry);
        using var paint = style.ToSKPaintFill();
        paint.Shader = shader;
        canvas.DrawGeometry(geometry, style, paint);
    }

    /// <summary>
    /// For image fills, a non-zero content rotation goes through the rotated route, with white
    /// showing in uncovered corners.
    /// </summary>
    static void DrawGeometryFill(this SKCanvas canvas, Geometry geometry, Style style, SkiaContent.Image fill)
    {
        using var paint = style.ToSKPaintFill();
        // Images are resampled with the Mitchell cubic filter.
        var sampling = new SKSamplingOptions(SKCubicResampler.Mitchell);
        if (style.Fill is Brush.Content { Rotation: { } rotation } && rotation.Degrees != 0)
        {
            canvas.DrawRotatedContentFill(geometry, fill, paint, sampling, rotation, SKColors.White);
            return;
        }

        canvas.DrawGeometryFill(geometry, fill, paint, sampling);
    }

    /// <summary>
    /// Follows the same route as image fills, but with black gaps.
    /// </summary>
    static void DrawGeometryFill(this SKCanvas canvas, Geometry geometry, Style style, SkiaContent.Video fill)
    {
        using var paint = style.ToSKPaintFill();
        // Video frames are drawn without antialiasing and sampled linearly.
        paint.IsAntialias = false;
        var sampling = new SKSamplingOptions(SKFilterMode.Linear);
        if (style.Fill is Brush.Content { Rotation: { } rotation } && rotation.Degrees != 0)
        {
            canvas.DrawRotatedContentFill(geometry, fill, paint, sampling, rotation, SKColors.Black);
            return;
        }

        canvas.DrawGeometryFill(geometry, fill, paint, sampling);
    }

    /// <summary>
    /// Draws a model frame: an optional background first, then the frame, then an additive bloom
    /// when Bloom is above zero.
    /// </summary>
    static void DrawGeometryFill(this SKCanvas canvas, Geometry geometry, Style style, SkiaContent.Model fill)
    {
        // The model's background colour, when it has one, is filled in first.
        if (fill.Background is { } background)
        {
            using var clearPaint = style.ToSKPaintFill();
            clearPaint.Color = background;
            canvas.DrawGeometry(geometry, style, clearPaint);
        }

        using var paint = style.ToSKPaintFill();
        // Frames are drawn without antialiasing and sampled linearly.
        paint.IsAntialias = false;
        var sampling = new SKSamplingOptions(SKFilterMode.Linear);
        canvas.DrawGeometryFill(geometry, fill, paint, sampling);

        if (fill.Bloom <= 0f)
            return;

        // A second, additive pass of the frame blurs its highlights into a bloom.
        using var bloomPaint = style.ToSKPaintFill();
        bloomPaint.IsAntialias = false;
        bloomPaint.BlendMode = SKBlendMode.Plus;
        // The blur radius is 1.2% of the larger side; a 1000 × 500 fill blurs by 12.
        var bloomRadius = Math.Max(geometry.Bounds.Height, geometry.Bounds.Width) * 0.012f;

        // Keep only highlights (2x - 1.1 per colour channel), with alpha scaled by the strength.
        var strength = Math.Clamp(fill.Bloom, 0f, 2f);
        // With channels in 0..1, a value of 0.8 becomes 0.5, and anything at 0.55 or below becomes
        // zero. Strength is clamped to 0..2, so alpha ranges from 0 to 1.2 times the source alpha;
        // strength 1 gives 0.6.
        ReadOnlySpan<float> highlights =
        [
            2f, 0f, 0f, 0f, -1.1f,
            0f, 2f, 0f, 0f, -1.1f,
            0f, 0f, 2f, 0f, -1.1f,
            0f, 0f, 0f, 0.6f * strength, 0f,
        ];
        using var colorFilter = SKColorFilter.CreateColorMatrix(highlights);
        using var mask = SKImageFilter.CreateColorFilter(colorFilter);
        using var blur = SKImageFilter.CreateBlur(bloomRadius, bloomRadius, mask);
        bloomPaint.ImageFilter = blur;
        // Plus blending adds the blurred highlights onto the frame already drawn.
        canvas.DrawGeometryFill(geometry, fill, bloomPaint, sampling);
    }

    /// <summary>
    /// Draws rotated content clipped to the geometry's bounding rect rather than its exact shape.
    /// The rect is first filled with gapColor, then the image is drawn rotated about the centre of
    /// the bounds. SKAutoCanvasRestore undoes the clip and rotation when disposed.
    /// </summary>
    static void DrawRotatedContentFill(this SKCanvas canvas, Geometry geometry, SkiaContent.SKImageBase fill,
        SKPaint paint, SKSamplingOptions sampling, Spatial.Angle rotation, SKColor gapColor)
    {
        var bounds = geometry.Bounds;
        using var savedCanvas = new SKAutoCanvasRestore(canvas, true);
        canvas.ClipRect(bounds.ToSKRect(), SKClipOperation.Intersect);
        using (var gapPaint = new SKPaint { Color = gapColor })
        {
            canvas.DrawRect(bounds.ToSKRect(), gapPaint);
        }

        var center = bounds.Center;
        canvas.RotateDegrees(rotation.Degrees, center.X, center.Y);
        // When IsTipped holds, the destination is transposed: a 200 × 100 box gets a 100 × 200
        // rect centred on it, which the rotation turns back into 200 × 100.
        var contentBounds = ContentRotation.IsTipped(rotation)
            // 90-degree content occupies the transpose of its unrotated destination rect.
            ? new Spatial.Extent(center.X - bounds.Height / 2f, center.Y - bounds.Width / 2f,
                bounds.Height, bounds.Width)
            : bounds;
        var source = fill.Source;
        canvas.DrawImage(fill.Content, source, contentBounds.ToSKRect(), sampling, paint);
    }

    /// <summary>
    /// Draws only the part of the image under the visible clip, mapping the clip's position in the
    /// output rect linearly into the source rect. For example, output x 0..200, source x 0..1000
    /// and a visible clip of x 50..150 sample source x 250..750. Only Rectangle geometry is drawn;
    /// other kinds draw nothing here.
    /// </summary>
    static void DrawGeometryFill(this SKCanvas canvas, Geometry geometry,
        SkiaContent.SKImageBase fill, SKPaint paint, SKSamplingOptions sampling)
    {
        var outputBounds = geometry.Bounds.ToSKRect();
        if (outputBounds.Width <= 0 || outputBounds.Height <= 0)
            return;

        // Source rect window covering the geometry's bounds; only the visible region is drawn.

        var localClip = canvas.LocalClipBounds;
        if (!localClip.IntersectsWith(outputBounds))
            return;

        localClip.Intersect(outputBounds);
        var source = fill.Source;
        var contentBounds = new SKRect(
            source.Left + (localClip.Left - outputBounds.Left) / outputBounds.Width * source.Width,
            source.Top + (localClip.Top - outputBounds.Top) / outputBounds.Height * source.Height,
            source.Left + (localClip.Right - outputBounds.Left) / outputBounds.Width * source.Width,
            source.Top + (localClip.Bottom - outputBounds.Top) / outputBounds.Height * source.Height);

        switch (geometry)
        {
            // For bounding boxes, render the *portion* of the image that falls
            // inside the visible clip rectangle.
            case Geometry.Rectangle:
                canvas.DrawImage(fill.Content, contentBounds, localClip, sampling, paint);
                break;
        }
    }

    /// <summary>
    /// Owns the SKPaths built from a set of regions and disposes them all together. Regions with
    /// empty bounds are left out, so IsEmpty means nothing is drawable.
    /// </summary>
    sealed class RegionPaths : IDisposable
    {
        RegionPaths(List<SKPath> paths) => Paths = paths;

        public static RegionPaths Create(IReadOnlyList<Geometry> regions)
        {
            var paths = new List<SKPath>(regions.Count);
            foreach (var region in regions)
            {
                if (!region.Bounds.IsEmpty)
                    paths.Add(region.ToSkPath());
            }

            return new RegionPaths(paths);
        }

        public IReadOnlyList<SKPath> Paths { get; }

        public bool IsEmpty => Paths.Count == 0;

        public void Dispose()
        {
            foreach (var path in Paths)
                path.Dispose();
        }
    }
}
