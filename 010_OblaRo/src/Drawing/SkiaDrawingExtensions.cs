using System;
using System.Collections.Generic;
using System.Linq;
using OblaRo.Collections;
using OblaRo.Drawing;
using OblaRo.Drawing.Shapes;
using OblaRo.Extensions;
using OblaRo.Media;
using OblaRo.Spatial;
using OblaRo.Utils;
using SkiaSharp;
using Point = OblaRo.Spatial.Point;
using Size = OblaRo.Spatial.Size;

namespace OblaRo.Drawing
{
    public static class SkiaDrawingExtensions
    {
        #region ToSK internals

        public static SKRoundRect ToSKRoundRect(this RectangularShape rect, Size cornerRadius) => new SKRoundRect(rect.Bounds.ToSKRect(), cornerRadius.Width, cornerRadius.Height);
        public static SKRoundRect ToSKRoundRect(this RectangularShape rect, float radiusX, float radiusY) => new SKRoundRect(rect.Bounds.ToSKRect(), radiusX, radiusY);
        public static SKColor   ToSKColor(this Color color) => new SKColor(color.R, color.G, color.B, color.A);
        public static SKColor?  ToSKColor(this Color? color) => color == null ? null : color.Value.ToSKColor();
        public static SKEncodedImageFormat ToSKEncodedImageFormat(this ImageEncoding encoding) => encoding == ImageEncoding.Png ? SKEncodedImageFormat.Png : SKEncodedImageFormat.Png;

        public static SKPaint ToSKPaintStroke(this Style style)
        {
            var paint     = new SKPaint { BlendMode = style.BlendMode.ToSKBlendMode() };
            // Without a stroke the paint is transparent, so it draws nothing.
            if (style is not StrokedStyle stroked || !paint.SetStroke(stroked))
                paint.Color = SKColors.Transparent;
            return paint;
        }
        public static SKPaint ToSKPaintFill(this Style style)
        {
            var paint     = new SKPaint { BlendMode = style.BlendMode.ToSKBlendMode() };
            if (style is FilledStyle filled)
                paint.SetFill(filled);
            return paint;
        }
        public static SKPaint ToSKPaint(this Style style)
        {
            var paint     = new SKPaint { BlendMode = style.BlendMode.ToSKBlendMode() };
            if (style is StrokedStyle stroked)
                paint.SetStroke(stroked);
            if (style is FilledStyle filled)
                paint.SetFill(filled);
            return paint;
        }

        public static void Clear(this SKCanvas canvas, Color color) => canvas.Clear(color.ToSKColor());

        /// <summary>
        /// Subpixel positioning is on, so glyphs keep fractional x positions rather than snapping
        /// to whole pixels.
        /// </summary>
        /// <summary>
        /// A missing bundled face falls back to Skia's default one: SkiaSharp draws nothing with a
        /// null typeface.
        /// </summary>
        public static SKFont ToSKFont(this TextStyle style) => new SKFont(style.Format.ToSKTypeface() ?? SKTypeface.Default, style.Format.FontSize) { Subpixel = true };

        public static SKBlendMode ToSKBlendMode(this BlendMode b)
        {
            // BlendMode.Normal has no arm of its own and falls to the default, so it renders as
            // SrcOver, as does any other unlisted value.
            return b switch
            {
                BlendMode.Clear         => SKBlendMode.Clear,
                BlendMode.Color         => SKBlendMode.Color,
                BlendMode.ColorBurn     => SKBlendMode.ColorBurn,
                BlendMode.ColorDodge    => SKBlendMode.ColorDodge,
                BlendMode.Darken        => SKBlendMode.Darken,
                BlendMode.Difference    => SKBlendMode.Difference,
                BlendMode.Dst           => SKBlendMode.Dst,
                BlendMode.DstATop       => SKBlendMode.DstATop,
                BlendMode.DstIn         => SKBlendMode.DstIn,
                BlendMode.DstOut        => SKBlendMode.DstOut,
                BlendMode.DstOver       => SKBlendMode.DstOver,
                BlendMode.Exclusion     => SKBlendMode.Exclusion,
                BlendMode.HardLight     => SKBlendMode.HardLight,
                BlendMode.Hue           => SKBlendMode.Hue,
                BlendMode.Lighten       => SKBlendMode.Lighten,
                BlendMode.Luminosity    => SKBlendMode.Luminosity,
                BlendMode.Modulate      => SKBlendMode.Modulate,
                BlendMode.Multiply      => SKBlendMode.Multiply,
                BlendMode.Overlay       => SKBlendMode.Overlay,
                BlendMode.Plus          => SKBlendMode.Plus,
                BlendMode.Saturation    => SKBlendMode.Saturation,
                BlendMode.Screen        => SKBlendMode.Screen,
                BlendMode.SoftLight     => SKBlendMode.SoftLight,
                BlendMode.Src           => SKBlendMode.Src,
                BlendMode.SrcATop       => SKBlendMode.SrcATop,
                BlendMode.SrcIn         => SKBlendMode.SrcIn,
                BlendMode.SrcOut        => SKBlendMode.SrcOut,
                BlendMode.SrcOver       => SKBlendMode.SrcOver,
                BlendMode.Xor           => SKBlendMode.Xor,
                _                       => SKBlendMode.SrcOver
            };
        }

        #endregion

        #region Drawing Shapes/Paths

        /// <summary>
        /// Convenience overload for callers that need only the geometry: the paint built alongside
        /// the path is disposed here.
        /// </summary>
        public static SKPath ToSkPath(this Shape shape, Style style) {
            var path = shape.ToSkPath(style, out var paint);
            paint?.Dispose();
            return path;
        }

        /// <summary>
        /// Returns a SKPath that outlines the <paramref name="shape"/>.
        /// </summary>
        /// <param name="shape">The <see cref="Shape"/> to be drawn.</param>
        /// <param name="style">The <see cref="Style"/> used to render the <paramref name="shape"/>.</param>
        /// <param name="paint">The <see cref="SKPaint"/>used to draw the <paramref name="shape"/>.</param>
        /// <returns>A output <see cref="SKPath"/></returns>
        public static SKPath ToSkPath(this Shape shape, Style style, out SKPaint paint)
        {
            // NOTE: Control the fidelity by setting the accuracy parameter in .ToOutline() calls below.
            // "accuracy" dictates how many points are generated for the shape.
            // More points = more detail = more time to process.
            // Higher values may lead to visual artifacts and performance degradation.
            const int accuracy = 64;
            // The caller owns this paint and must dispose it. The Arrow case below also changes
            // its Style.
            paint              = style.ToSKPaint();

            switch (shape)
            {
                case Ellipse ellipse:
                    return ((FreeformShape)ellipse.ToOutline(accuracy)).Points.ReadOnly.ToSkPath();
                case Rectangle rect:
                    return ((FreeformShape)rect.ToOutline(accuracy)).Points.ReadOnly.ToSkPath();
                case Arrow arrow:
                    {
                        // The arrow outline uses the stroke thickness as its length argument,
                        // which is 0 when the style has no stroke.
                        float length = ((style as StrokedStyle)?.Stroke?.Thickness ?? default);
                        var pts      = arrow.ToOutline(length).Points.ReadOnly;
                        paint.Style  = SKPaintStyle.StrokeAndFill;
                        var flip     = shape is Line l && l.Head.Y < l.Tail.Y;
                        return pts.ToSkPath(true, flip);
                    }
                case Line line:
                    return ((Shape)line).Points.ToSkPath(isClosed: false);
                case Polyline polyline:
                    return polyline.Points.ReadOnly.ToSkPath(isClosed: false);
                case Polygon polygon:
                    return polygon.Points.ReadOnly.ToSkPath();
                default:
                    // Unhandled shape types give an empty path, so they draw nothing.
                    return new SKPath();
            }
        }

        public static IReadOnlyArray<SKPoint> ToSkPointsClosed(this Shape shape)
        {
            // NOTE: Control the fidelity by setting the accuracy parameter in .ToOutline() calls below.
            // "accuracy" dictates how many points are generated for the shape.
            // More points = more detail = more time to process.
            // Higher values may lead to visual artifacts and performance degradation.
            const int accuracy = 64;

            switch (shape)
            {
                case Ellipse ellipse:
                    return ((FreeformShape)ellipse.ToOutline(accuracy)).Points.ReadOnly.ToSkPoints();
                case Rectangle rect:
                    return ((FreeformShape)rect.ToOutline(accuracy)).Points.ReadOnly.ToSkPoints();
                case Polyline polyline:
                    return polyline.Points.ReadOnly.ToSkPoints();
                case Polygon polygon:
                    return polygon.Points.ReadOnly.ToSkPoints();
             
                default:
                    {
                        // Lines, arrows and unhandled shapes give no points, and DrawMerged skips
                        // them.
                        return ReadOnlyArray<SKPoint>.Empty;
                    }
            }
        }

        /// <summary>
        /// Round gives a round join, and every other style gives a miter join. The cap below
        /// follows the same rule, with Square as the fallback.
        /// </summary>
        public static SKStrokeJoin ToSKStrokeJoin(this StrokeJointStyle s) => s == StrokeJointStyle.Round ? SKStrokeJoin.Round : SKStrokeJoin.Miter;
        public static SKStrokeCap  ToSKStrokeCap(this StrokeJointStyle s)  => s == StrokeJointStyle.Round ? SKStrokeCap.Round : SKStrokeCap.Square;

        #endregion

        /// <summary>
        /// Only Rgba8888 has a colour type; any other format maps to Unknown.
        /// </summary>
        public static SKColorType ToSKColorType(this ImagePixelFormat f) => f == ImagePixelFormat.Rgba8888 ? SKColorType.Rgba8888 : SKColorType.Unknown;

        public static SKFontStyleWeight ToSKFontWeight(this TextWeight w)
        {
            // Any weight without an arm renders as Normal.
            return w switch
            {
                TextWeight.Thin       => SKFontStyleWeight.Thin,
                TextWeight.ExtraLight => SKFontStyleWeight.ExtraLight,
                TextWeight.Light      => SKFontStyleWeight.Light,
                TextWeight.Normal     => SKFontStyleWeight.Normal,
                TextWeight.Medium     => SKFontStyleWeight.Medium,
                TextWeight.SemiBold   => SKFontStyleWeight.SemiBold,
                TextWeight.Bold       => SKFontStyleWeight.Bold,
                TextWeight.ExtraBold  => SKFontStyleWeight.ExtraBold,
                TextWeight.Black      => SKFontStyleWeight.Black,
                TextWeight.ExtraBlack => SKFontStyleWeight.ExtraBlack,
                _                     => SKFontStyleWeight.Normal,
            };
        }

        #region Can Draw


        /// <summary>
        /// Returns <c>true</c> if the <paramref name="i"/> is an
        /// <see cref="ISkiaImageMedia"/>-actuate drawing.
        /// </summary>
        /// <param name="i">The drawing to test.</param>
        /// <returns>If the drawing can be actuated by SkiaSharp.</returns>
        public static bool IsSkiaImage(this CanvasDrawing i) => (i is not null && i.GetFill() is MediaBrush { Media: ISkiaImageMedia }) ;

        /// <summary>
        /// Returns <c>true</c> if the <paramref name="i"/> is an
        /// <see cref="ISkiaImageMedia"/>-actuate drawing.
        /// </summary>
        /// <param name="i">The drawing to test.</param>
        /// <returns>If the drawing can be actuated by SkiaSharp.</returns>
        public static bool IsSkiaRenderable(this CanvasDrawing i){
            // A drawing counts as renderable if it holds Skia image media itself, or if it is
            // blended and its parent holds Skia image media. Null is never renderable.
            if(i is null || !i.IsSkiaImage()){
                if(i is not null && i.IsBlended()){
                    return i?.Parent?.IsSkiaImage() ?? false;
                }
                return false;
            }
            return true;
        }

        #endregion


        /// <summary>
        /// The root's own transform is skipped, and media is clipped to its viewport rectangle.
        /// Children are still transformed as usual.
        /// </summary>
        public static bool DrawUntransformed(this SKCanvas canvas, CanvasDrawing drawing, ExtentCollection invalidatedRegions) =>
            canvas.Draw(drawing, new SkiaDrawingParameters(){ InvalidatedRegions = invalidatedRegions, DoNotTransformRoot = true, UseClipRectForMedia = true}, isRoot: true);

        /// <summary>
        /// Draws a <see cref="CanvasDrawing"/> using the Skia graphics library.
        /// </summary>
        /// <param name="canvas">The Skia canvas onto which the drawing will be rendered.</param>
        /// <param name="drawing">The drawing to be rendered. Contains shapes, media, and rotation data.</param>
        /// <param name="parameters">Additional <see cref="SkiaDrawingParameters"/>, by default has parameters: <br/>
        /// <list type="bullet">
        /// <item><c>ApplyTextLayoutOffset = false,</c></item>
        /// <item><c>ForceAll = false,</c></item>
        /// <item><c>InvalidatedRegions = new ExtentCollection(),</c></item>
        /// </list>
        /// </param>
        /// <returns><c>true</c> if the drawn has completed without cancellation.</returns>
        public static bool Draw(this SKCanvas canvas, CanvasDrawing drawing, SkiaDrawingParameters? parameters = null)
        {
            // With no parameters, the invalidated set is empty, so nothing is culled or clipped
            // and the whole tree is drawn.
            if(parameters is null)
                parameters = new SkiaDrawingParameters(){InvalidatedRegions = new ExtentCollection()};

            return canvas.Draw(drawing, parameters, isRoot: true);
        }

        /// <summary>
        /// Core drawing pipeline for <see cref="CanvasDrawing"/> nodes.
        /// Recursively renders the drawing and its children onto the Skia canvas,
        /// applying transforms, clipping to invalidated regions, and drawing media
        /// or shapes as appropriate.
        /// </summary>
        /// <param name="canvas">The Skia canvas to render onto.</param>
        /// <param name="drawing">
        /// The <see cref="CanvasDrawing"/> node to render.
        /// Contains shape, style, media, and child references.
        /// </param>
        /// <param name="parameters">
        /// Rendering parameters including invalidated regions for clipping,
        /// flags controlling transform and text layout offsets, and whether
        /// to force rendering of all children.
        /// </param>
        /// <param name="isRoot">
        /// Indicates whether this is the top-level node of the drawing tree.
        /// If <c>true</c> and <see cref="SkiaDrawingParameters.DoNotTransformRoot"/> 
        /// is set, the root transform is not applied.
        /// </param>
        /// <returns>
        /// <c>true</c> if all children were drawn (or no renderable children remained);
        /// <c>false</c> if any child failed to draw, signaling caller to refresh or retry.
        /// </returns>
        /// <remarks>
        /// Rendering flow:
        /// <list type="number">
        /// <item>Skip if <see cref="CanvasDrawing.IsVisible"/> is <c>false</c>.</item>
        /// <item>Null-check and clip drawing to <see cref="SkiaDrawingParameters.InvalidatedRegions"/>.</item>
        /// <item>Apply the transform matrix unless skipped by <see cref="SkiaDrawingParameters.DoNotTransformRoot"/>.</item>
        /// <item>Recursively render media, vector shapes,
        /// and text then children.</item>
        /// <item>Children are ordered by
        /// <see cref="CanvasDrawing.ZIndex"/> to respect layering.</item>
        /// </list>
        /// </remarks>
        private static bool Draw(this SKCanvas canvas, CanvasDrawing drawing, SkiaDrawingParameters parameters, bool isRoot)
        {
            // Hidden drawings report success so a parent does not treat them as a failed draw and
            // retry.
            if (!drawing.IsVisible)
                return true;

            //                                                                                      //
            //                           Measurements and Style Info                                //
            //                                                                                      //

            parameters.InvalidatedRegions ??=        new ExtentCollection();
            // The collection is stored back on the shared parameters object, so every child sees
            // the same regions.
            var                          invalidated       = parameters.InvalidatedRegions;
            var                          invalidatedBounds = invalidated.Bounds;
            // An empty invalidated set means "draw everything": no culling by bounds and no
            // clipping.
            var                          isInvalidated     = !invalidatedBounds.IsEmpty;

            if (isInvalidated)
            {
                var selfBounds = drawing.Bounds;
                // A drawing outside every invalidated region is skipped but still reports success.
                if (!selfBounds.IsOverlapping(invalidatedBounds))
                    return true;
            }

            var childDrawings = drawing.Children.ReadOnly;

            var shape = drawing.Shape;
            var style = drawing.Style;
            var resolution = new SizeI(0,0);
            //                                                                                      //
            //                           Clip to Invalidated Region                                 //
            //                                                                                      //

            if (isInvalidated)
            {
                // ClipRect and ClipPath intersect with the canvas's current clip, so a nested
                // drawing's clip can only narrow. Several regions become one path of rectangles,
                // so the clip is their union rather than their bounding box.
                if (invalidated.Count == 1) // clip road into single rect if need be
                    canvas.ClipRect(invalidated.Bounds.ToSKRect());
                else
                {
                    using var path = new SKPath();
                    foreach (var clip in invalidated.GetExtents())
                        path.AddRect(clip.ToSKRect());
                    canvas.ClipPath(path, SKClipOperation.Intersect);
                }
            }

            //                                                                                      //
            //                       Apply Self Transformations                                     //
            //                                                                                      //

            var restoreTotalMatrix = canvas.TotalMatrix;

            // Only the root can skip its own transform. Every other node always applies its
            // transform.
            if (!isRoot || !parameters.DoNotTransformRoot)
            {
                SKMatrix selfMatrix = (drawing.Transforms.ToParent).ToSKMatrix();
                // PreConcat puts the drawing's own transform closest to its local coordinates. A
                // point is mapped to its parent first and then by the accumulated parent matrix.
                canvas.SetMatrix(canvas.TotalMatrix.PreConcat(selfMatrix));
            }

            //                                                                                      //
            //                            Draw Shape and Children                                   //
            //                                                                                      //
            bool allChildrenDrawn;
            // The finally below restores the matrix on every exit, including the early returns for
            // failed media and for drawings without children.
            try
            {
                // Draw Self
                if (style.TryGetMedia(out var media, out var viewport, out var rotation)) // draw image and return
                {
                    resolution = media.Resolution;
                    // Media with no resolution, or media whose reference cannot be held, reports
                    // false so the caller can redraw once the media is loaded. Neither the shape
                    // nor the children are drawn on this pass.
                    if(resolution.IsEmpty || !media.TryHoldReferenceIfAny(out var reference))
                        return false; // load/render synchronously, return false; we did not succeed in drawing this item

                    try
                    {
                        canvas.DrawMedia(media, viewport, rotation, parameters);

                        // Only the whole-degree remainder is tested: 101° gives 11 and refreshes
                        // invalidatedBounds, while 95° gives 5 and 100.9° gives 10, so neither
                        // does. Negative angles use their absolute value, and 89° gives 89.
                        if ((int)Math.Abs(rotation) % 90 > 10)
                            invalidatedBounds = invalidated.Bounds;
                            
                        if (style.HasStroke()){
                           Style strokeStyle = style; // the media replaces the fill, so only the stroke of the shape is drawn
                            // The fill is cleared on a clone, not on the drawing's own style, so
                            // the drawing keeps its media fill.
                            if(style is FilledStyle && ((FilledStyle)strokeStyle).Clone(true) is FilledStyle baseStyle){
                                baseStyle.Fill = null;
                                strokeStyle = baseStyle;
                            }

                            using var path  = shape.ToSkPath(strokeStyle, out var paint);
                            using(paint){
                                paint.IsAntialias = true;
                                canvas.DrawPath(path, paint);
                            }
                        }
                    }
                    finally
                    {
                        // ReSharper disable once AsyncVoidMethod
                        reference.DisposeAsync().HandleFaulted();
                    }
                }
                else if (drawing is TextDrawing text)
                {
                    // A text drawing bound to a canvas is drawn from a cached pre-rendered image
                    // placed at its bounds' top-left. Only unbound text is drawn glyph by glyph.
                    if(text.Canvas is not null)
                    {
                        using(var cachedImage = RenderedTextDrawingCache.GetRenderedTextDrawing(text, text.Canvas)){
                            SKPoint topLeft = drawing.Bounds.TopLeft.ToSKPoint(); 
                            canvas.DrawImage(cachedImage.Image, topLeft, null);
                        }
                    }
                    else
                    using (var paint = text.Style.ToSKPaint())
                    {
                        var textStyle = text.Style;
                        using var font    = textStyle?.ToSKFont() ?? new SKFont();
                        var fontMetrics   = font.Metrics;
                        var left          = 0f;
                        // Skia reports the ascent as negative (above the baseline), so negating it
                        // puts the baseline that far down and the top of the text at y = 0. An
                        // ascent of −12 gives a baseline at y = 12.
                        var top           = -fontMetrics.Ascent;

                        // The positioned-layout offset is added only when the parameters ask for
                        // it. Otherwise the text sits at the local origin.
                        if (parameters.ApplyTextLayoutOffset && drawing.Layout is PositionedLayout legacyCtrl)
                        {
                            left += legacyCtrl.X;
                            top  += legacyCtrl.Y;
                        }

                        canvas.DrawText(text.Text, left, top, SKTextAlign.Left, font, paint);

                        if (text.Style?.Format.IsUnderlined is true)
                        {                            
                            var textWidth = font.MeasureText(text.Text);
                            // The underline offset is measured from the baseline, downward
                            // positive, and defaults to 1 when the font gives none. A baseline at
                            // 12 and an offset of 2 put the line at y = 14.
                            var underlinePosition = top + (fontMetrics.UnderlinePosition ?? 1f);
                            var underlineThickness = fontMetrics.UnderlineThickness ?? 1f;

                            // Draw the line
                            paint.StrokeWidth = underlineThickness;
                            canvas.DrawLine(left, underlinePosition, left + textWidth, underlinePosition, paint);
                        }

                    }
                }
                else if (style is FilledStyle element
                         && element.Fill is Brush fill
                         && ((StrokedStyle)element).Stroke?.Brush is Brush stroke
                         && fill.PredominantColor != stroke.PredominantColor)
                {
                    // The shape is cloned so the inset and corner change below do not alter the
                    // drawing's own shape.
                    var adjustedShape = shape.Clone(true);

                    // NOTE: Skia draws strokes centered on shape bounds
                    // which can lead to parent styles bleeding into children.
                    if (adjustedShape is Rectangle rect)
                    {
                        // Thickness 8 gives an inset of 2 and, below, a stroke width of 4. Half of
                        // that (2) lies outside the inset edge, so the stroke's outer edge lands
                        // on the original bounds. A corner radius of 12 becomes 9. Only rectangles
                        // are inset; other shapes keep their geometry but still get the halved
                        // stroke.
                        rect.Inset(((StrokedStyle)element).Stroke.Thickness/4f);
                        rect.CornerRadius = rect.CornerRadius * 0.75f;
                    }

                    using (var path = adjustedShape.ToSkPath(style, out var paint))
                    {
                        // Only the path is needed here. Fill and stroke are drawn with separate
                        // paints so each keeps its own colour.
                        paint.Dispose();
                        using (var fillPaint = style.ToSKPaintFill())
                        {
                            fillPaint.IsAntialias = true;
                            canvas.DrawPath(path, fillPaint);
                        }
                    }

                    using (var strokePath = adjustedShape.ToSkPath(style, out var paint))
                    {
                        paint.Dispose();
                        using (var strokePaint = style.ToSKPaintStroke())
                        {
                            // This halving pairs with the quarter-thickness inset above. Changing
                            // one without the other moves the stroke across the shape's edge.
                            strokePaint.StrokeWidth /= 2f;
                            strokePaint.IsAntialias = true;
                            canvas.DrawPath(strokePath, strokePaint);
                        }
                    }


                }
                else
                {
                    using var path = shape.ToSkPath(style, out var paint);
                    {
                        using(paint){
                            paint.IsAntialias = true;
                            canvas.DrawPath(path, paint);
                        }
                    }
                }

                // Drawing children
                if (childDrawings.Count is 0)
                    return true;

                List<CanvasDrawing> renderable = new List<CanvasDrawing>();

                foreach(var child in childDrawings)
                {
                    // ForceAll lets every visible child through. Otherwise only Skia-renderable
                    // children are drawn.
                    if(child.IsVisible 
                    && (parameters.ForceAll || child.IsSkiaRenderable())){
                        if(isInvalidated){
                            var childBounds = child.Bounds;
                            // invalidatedBounds is the value possibly refreshed after drawing
                            // rotated media.
                            if(!childBounds.IsOverlapping(invalidatedBounds))
                                continue;
                        }
                        renderable.Add(child);
                    }
                }
                
                if(renderable.Count == 0)
                    return true;
                // The key is a struct with default equality, so children group by blend mode, fill
                // colour and opacity. Every Normal-blend child shares one key and lands in one
                // group. Groups keep the order in which their first member appears, and ZIndex
                // sorting happens only inside a group.
                var renderGrouping = renderable.GroupBy( (r)=>new RenderGroupKey(r) );
                allChildrenDrawn = true;
                foreach(var group in renderGrouping){
                     // A merged group is drawn as one union path in list order, ignoring ZIndex.
                     // Its result does not affect allChildrenDrawn.
                     if(!group.Key.IsGrouped)
                        foreach(var child in group.OrderBy( (x)=>x.ZIndex )){
                            // A failed child does not stop its siblings. The whole frame still
                            // draws, and false is returned at the end.
                            if(!canvas.Draw(child, parameters, isRoot: false))
                                allChildrenDrawn = false; // wait to draw completed frame
                        }
                    else
                        canvas.DrawMerged(group.ToReadOnly(), parameters);
                }

            }
            finally
            {
                canvas.SetMatrix(restoreTotalMatrix);
            }

            return allChildrenDrawn;
        }

        /// <summary>
        /// Fill colour and opacity are set only for closed shapes with a non-Normal blend mode. For
        /// all others they stay null, so those children are never merged.
        /// </summary>
        private readonly struct RenderGroupKey {
            public readonly BlendMode BlendMode;
            public readonly Color?    FillColor;
            public readonly float?    Opacity;

            public RenderGroupKey(CanvasDrawing d){
                BlendMode = d.Style.BlendMode;
                if(BlendMode != BlendMode.Normal && d.Shape.IsClosed){
                    FillColor = d.GetFill()?.PredominantColor;
                    Opacity   = d.Style.Opacity;
                }
            }

            public bool IsGrouped => BlendMode != BlendMode.Normal && FillColor is not null;
        }

        /// <summary>
        /// Merges blended shapes of one colour into a single path. Where shapes overlap, those
        /// pixels are blended once, not once per shape.
        /// </summary>
        private static void DrawMerged(this SKCanvas canvas, IReadOnlyList<CanvasDrawing> drawings, SkiaDrawingParameters parameters){

            // The whole group is skipped when the invalidated set is non-empty and nothing in the
            // group overlaps its bounds.
            var bounds = parameters.InvalidatedRegions.Bounds;
            if(!bounds.IsEmpty
            && !Extent.GetBounds(drawings.Select((h)=>h.Bounds)).IsOverlapping(bounds))
                return;
   
            // The first drawing's style serves the whole group. Its blend mode, fill colour and
            // opacity match the others through the group key, but its stroke is applied to the
            // union.
            using var paint = drawings[0].Style.ToSKPaint();
            {
                paint.IsAntialias = true;

                var path  = new SKPath();
                foreach(var drawing in drawings){
                    var points = drawing.Shape.ToSkPointsClosed();
                    if(points.Count == 0) continue;

                    var subPath  = new SKPath();
                    subPath.MoveTo(points[0]);
                    foreach(var point in points.Skip(1))
                        subPath.LineTo(point.X, point.Y);
                    subPath.Close();
                    path = path.Op(subPath, SKPathOp.Union);
                }

                canvas.DrawPath(path, paint);
            }
        }

        private static void DrawMedia(this SKCanvas canvas, ISkiaImageMedia media, Viewport viewport, float rotation, SkiaDrawingParameters parameters)
        {
            // The media is held for the whole draw and released in the finally, separately from
            // the hold taken by the caller.
            if(media is null || !media.TryHoldReferenceIfAny(out var reference))
                return;

            try
            {
                var image = media?.Data?.Image;
                Guard.IsNotNull(image, nameof(image));
                var bounds = (parameters.InvalidatedRegions ?? new ExtentCollection()).Bounds;

                // For an angle off a multiple of 90 with an invalidated area, the bounds are
                // rotated back about the media centre and grown by how far the rotated corners
                // reach. A white rectangle is painted there so the corners the rotated image
                // leaves uncovered show white, not old content. For a 10×10 area over 10×10 media
                // at 45°, the corners reach about 2.07 beyond each side.
                if(rotation % 90 != 0 && !bounds.IsEmpty){
                    var center = media.Size.ToPoint() / 2f;
                    var rotmat = Matrix.CreateRotationMatrix(-rotation, center);
                    var pts = bounds.ToPoints().SelectToArray( (p)=>p.Transform(rotmat));

                    var top    = Math.Abs(bounds.Top    - pts.Min(p => p.Y));
                    var bottom = Math.Abs(pts.Max(p => p.Y) - bounds.Bottom);
                    var left   = Math.Abs(bounds.Left   - pts.Min(p => p.X));
                    var right  = Math.Abs(pts.Max(p => p.X) - bounds.Right);

                    bounds = bounds.Expand(new Thickness(left,  top, right, bottom));

                    using var paint   = new SKPaint();
                    paint.Color       = SKColors.White; 
                    canvas.DrawRect(bounds.ToSKRect(), paint);
                }

                if (parameters.UseClipRectForMedia)
                {
                    // full is the media in pixels, and rect is the full viewport in canvas units.
                    var full = new Extent(Point.Origin, media.Resolution.ToSize());
                    var rect = new Extent(Point.Origin, viewport.FullSize);

                    // Setting the clip and applying .Scale(invScale) is not the same.
                    // Rounding errors/inaccuracies in the transformation render lines across the image
                    // when certain scaling is applied / slight rotation is present.
                    // The Clip must be used to render with greatest accuracy.
                    SKRect skRect = rect.ToSKRect();
                    canvas.ClipRect(skRect, SKClipOperation.Intersect);
                    
                    var restoreMat = canvas.TotalMatrix;
                    canvas.Rotate(rotation, rect);
                    
                    // This maps the invalidated area from canvas space into the unrotated image.
                    // Near 180° it is mirrored: in a 100×50 rect, (10, 5, 20, 10) becomes (70, 35,
                    // 20, 10). Near 90° and 270°, the axes swap and are rescaled by the aspect
                    // ratio.
                    if (!bounds.IsEmpty){
                        //~      transpose the batch:      0-90, 90-180, 180-270, 270-360
                        //~~~~~~~       90 and 270       ~~~~~~~       
                        var orthRight = rotation.IsBetween(45,135);
                        var orthLeft  = rotation.IsBetween(225,315);

                        if (rotation.IsBetween(135,225))
                            bounds  = new Extent(rect.Right - bounds.Right, rect.Bottom - bounds.Bottom, bounds.Width, bounds.Height);
                        if (orthRight){
                            var aspect = rect.Aspect.Ratio;
                            bounds =  new Extent(bounds.Top * aspect, (rect.Right - bounds.Right) / aspect, bounds.Height * aspect, bounds.Width / aspect);
                        }
                        else if (orthLeft){
                            var aspect = rect.Aspect.Ratio;
                            bounds =  new Extent((rect.Bottom - bounds.Bottom) * aspect, bounds.Left / aspect, bounds.Height * aspect, bounds.Width / aspect);
                        }
                        //////////~~~~~~~

                        var relBounds = bounds.Scale(1f / rect.Size.ToVector());
                        full = relBounds.Scale(full.Width, full.Height);
                        var s = full.ToSKRect();
                        skRect = bounds.ToSKRect();
                        using var paint  = new SKPaint{IsAntialias = false};
                        // Only the matching source region is drawn into the invalidated area, so
                        // the rest of the image is not resampled.
                        canvas.DrawImage(image, s, skRect, paint);
                    }
                    else
                    {
                        // With no invalidated area and a non-zero angle, the background is cleared
                        // to white first so areas the rotated image does not cover are not left
                        // with old content.
                        if(!rotation.IsEquivalentToZero())
                            canvas.Clear(SKColors.White);
                        using var paint = new SKPaint{IsAntialias = false};
                        canvas.DrawImage(image, skRect, paint);
                    }

                    // This restores only the matrix changed by the rotation. The clip set above
                    // stays.
                    canvas.SetMatrix(restoreMat);
                }
                else
                {
                    using var paint = new SKPaint { IsAntialias = false };
                    var vpBounds = viewport.Bounds;
                    var vpFull = viewport.FullSize;
                    var mediaRes = media.Resolution;
                    var mediaMin = mediaRes.Height;

                    // Only the height ratio is used, so horizontal and vertical scale are taken as
                    // equal. Media 1000 high and a viewport 500 high give a scale of 0.5, and
                    // viewport bounds (100, 50, 200, 100) read the source (200, 100, 400, 200).
                    var scale = vpFull.Height / mediaMin;

                    var scaledImageBounds = vpBounds.Scale(1f / scale).ToSKRect();
                    var viewportBounds = vpBounds.ToSKRect();

                    canvas.DrawImage(image, scaledImageBounds, viewportBounds, paint);
                }
            }
            finally
            {
                // ReSharper disable once AsyncVoidMethod
                (reference!).DisposeAsync().HandleFaulted();
            }
        }

        /// <summary>
        /// True only when the fill is a media brush with Skia image media and a viewport. Rotation
        /// is 0 when there is no such brush.
        /// </summary>
        private static bool TryGetMedia(this Style style, out ISkiaImageMedia? media, out Viewport? viewport, out float rotation)
        {
            var fill = (style as FilledStyle)?.Fill as MediaBrush;
            media     = (fill?.Media)    as ISkiaImageMedia;
            viewport  = fill?.Viewport;
            rotation  = fill?.Rotation ?? 0f;

            return media is not null && viewport is not null;
        }


        public static IReadOnlyArray<CanvasDrawing> WhereOverlapping(this IEnumerable<CanvasDrawing> other, CanvasDrawing d, OverlapCriteria criteria = OverlapCriteria.Any) => other.WhereOverlapping(d.Bounds, criteria);

        /// <summary>
        /// Evaluates the given collection of <see cref="CanvasDrawing"/> for overlaps using the specified <see cref="Extent"/> bounds and criteria,
        /// and returns the overlapping drawings.
        /// </summary>
        /// <param name="items">The collection to filter for overlaps.</param>
        /// <param name="bounds">The bounds to check for overlaps against.</param>
        /// <param name="criteria">The criteria used to determine overlaps, from <see cref="OverlapCriteria"/>. Default is <see cref="OverlapCriteria.Any"/>.</param>
        /// <returns>A read-only array of overlapping <see cref="CanvasDrawing"/> items based on the evaluation.</returns>
        public static IReadOnlyArray<CanvasDrawing> WhereOverlapping(this IEnumerable<CanvasDrawing> items, Extent bounds, OverlapCriteria criteria = OverlapCriteria.Any) =>
            GetOverlapping(bounds, drawings: new List<CanvasDrawing>(items), criteria);


        /// <summary>
        /// Retrieves a collection of <see cref="CanvasDrawing"/> objects that overlap with the specified <see cref="Extent"/> based on given criteria.
        /// Recursively checks subsequent drawings for overlap with the progressively relevant bounds.
        /// </summary>
        /// <param name="bounds">The bounds to check for overlapping drawings.</param>
        /// <param name="drawings">The list of candidate drawings to evaluate. This list is modified during execution.</param>
        /// <param name="criteria">The criteria to determine overlapping behavior (<see cref="OverlapCriteria"/>).</param>
        /// <returns>A read-only array of <see cref="CanvasDrawing"/> objects that overlap with the specified bounds.</returns>
        private static IReadOnlyArray<CanvasDrawing> GetOverlapping(Extent bounds, List<CanvasDrawing> drawings, OverlapCriteria criteria)
        {
            if (drawings.Count == 0 || bounds.IsEmpty)
                return ReadOnlyArray<CanvasDrawing>.Empty;

            var                overlapping = drawings.Where((o) => !o.Bounds.IsEmpty && o.Bounds.IsOverlapping(bounds, criteria)).ToList();
            drawings.RemoveEach(overlapping);

            var all = new List<CanvasDrawing>(overlapping);

            if (drawings.Count <= 0)
                return all.AsReadOnlyArray();

            foreach (var drawing in overlapping)
            {
                var subsequent = GetOverlapping(drawing.Bounds, drawings, criteria);
                all.AddRange(subsequent);
            }

            return all.AsReadOnlyArray();
        }

        private static bool SetStroke(this SKPaint paint, StrokedStyle style)
        {
            var stroke = style.Stroke;
            // Without a stroke, the paint is left as it was and false is returned.
            if (stroke == null || !style.HasStroke())
                return false;

            paint.Style = paint.Style == SKPaintStyle.Fill ? SKPaintStyle.StrokeAndFill : SKPaintStyle.Stroke;
            paint.IsStroke = true;

            // The paint always ends as StrokeAndFill here, whatever the earlier assignment set.
            paint.Style = SKPaintStyle.StrokeAndFill;
            paint.IsStroke = true;
            paint.StrokeWidth = stroke.Thickness;
            paint.StrokeJoin = stroke.JointStyle.ToSKStrokeJoin();
            paint.StrokeCap = stroke.JointStyle.ToSKStrokeCap();

            // Opacity is folded into solid colours only. Other brushes leave the paint's colour
            // unchanged.
            if (stroke?.Brush is SolidColorBrush sbr)
            {
                var c = Colors.MultiplyOpacity(sbr.Color, style.Opacity);
                paint.Color = c.ToSKColor();
            }
            return true;
        }

        private static bool SetFill(this SKPaint paint, FilledStyle style)
        {
            if (!style.HasFill())
                return false;

            // A fresh paint starts as Fill. When SetStroke has already run, as in ToSKPaint, the
            // paint stays StrokeAndFill.
            paint.Style = paint.Style == SKPaintStyle.Stroke ? SKPaintStyle.StrokeAndFill : SKPaintStyle.Fill;

            if (style.Fill is SolidColorBrush sbr)
            {
                var c = Colors.MultiplyOpacity(sbr.Color, style.Opacity);
                paint.Color = c.ToSKColor();
            }
            return true;
        }

        /// <summary>
        /// Converts an <see cref="ITextFormat"/> to an SKTypeface object.
        /// </summary>
        /// <param name="f">The input <see cref="ITextFormat"/> object to convert.</param>
        /// <returns>An SKTypeface object representing the converted typeface.</returns>
        public static SKTypeface ToSKTypeface(this ITextFormat f) => SkiaFontManager.GetTypeface(FontFamily.Create(f.FontFamily), f.Weight.ToSKFontWeight(), f.IsItalic);
    }
}
