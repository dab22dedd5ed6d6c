/*
 * Converts the app's drawing model (canvas drawings, brushes, strokes, shapes, effects and
 * matrices) into WPF drawings, brushes, pens, geometries, effects and transforms, and also hands
 * out the encoder, waveform provider and player used for audiovisual media. Each public
 * GetPlatform method holds a reference on the owning drawing, then asks the model object for its
 * cached platform instance and passes a Create method that builds one only when no cache exists.
 * The results are frozen so they can be shared across threads, except when the source is a media
 * brush or a drawing filled with one. Those are built and returned unfrozen on the canvas
 * context's dispatcher. Drawing creation nests the brush, stroke and shape lookups, so one call
 * can build a whole GeometryDrawing.
 */
using OblaRo.Commands;
using OblaRo.Drawing;
using OblaRo.Drawing.Effects;
using OblaRo.Drawing.Shapes;
using OblaRo.Extensions;
using OblaRo.Graphics.Media;
using OblaRo.Media;
using OblaRo.Settings;
using OblaRo.Spatial;
using OblaRo.Threading;
using System.ComponentModel;
using System.Windows;
using System.Windows.Media;
using DrawingBrush = OblaRo.Drawing.Brush;
using DrawingShape = OblaRo.Drawing.Shapes.Shape;
using DrawingSolidColorBrush = OblaRo.Drawing.SolidColorBrush;
using DrawingStroke = OblaRo.Drawing.Stroke;
using KernelType = System.Windows.Media.Effects.KernelType;
using MediaBlurEffect = System.Windows.Media.Effects.BlurEffect;
using MediaDrawing = System.Windows.Media.Drawing;
using MediaEffect = System.Windows.Media.Effects.Effect;
using MediaGeometry = System.Windows.Media.Geometry;
using MediaPen = System.Windows.Media.Pen;
using MediaShape = System.Windows.Media.Geometry;
using MediaSolidColorBrush = System.Windows.Media.SolidColorBrush;
using MediaTransform = System.Windows.Media.Transform;
using Point = System.Windows.Point;
using RenderingBias = System.Windows.Media.Effects.RenderingBias;
using WpfBrush = System.Windows.Media.Brush;

namespace OblaRo.Services;

/// <summary>
/// Registered as one shared instance that answers for all six listed interfaces.
/// </summary>
[ServiceRegistration(CreationPolicy.Shared, typeof(IWpfMediaProvider), typeof(IMediaProvider), typeof(IDrawingProvider), typeof(IDocumentProvider), typeof(IAudiovisualProvider), typeof(ITextMetricsProvider))]
public class WpfMediaProvider : MediaProvider, IWpfMediaProvider
{
    private readonly Func<IFFmpegWaveformProvider> _ffMpegWaveformProviderFactory;
    private readonly Func<IPcmWaveformProvider> _pcmWaveformProviderFactory;
    private readonly Func<IFFmpegAudiovisualEncoder> _ffMpegEncoderFactory;

    public WpfMediaProvider(Func<string, ITiffPage> tiffPageFactory, Func<IPdfDocument, int, IEditablePdfPage> editablePdfPageFactory, Func<IPdfDocument, int, IImageablePdfPage> imageablePdfPageFactory,
        Func<string, IEditablePdfDocument> editablePdfDocumentFactory, Func<string, IImageablePdfDocument> imageablePdfDocumentFactory, Func<string, IWordDocument> wordDocumentFactory,
        Func<string, IImageFile> imageFileFactory, Func<string, IAudiovisualFile> audioVisualFileFactory, Func<IImageParameters, IImageMedia> imageFactory, Func<IAudiovisualParameters, IAudiovisualMedia> audioVisualFactory,
        Func<IFFmpegWaveformProvider> ffMpegWaveformProviderFactory, Func<IPcmWaveformProvider> pcmWaveformProviderFactory, Func<IFFmpegAudiovisualEncoder> ffMpegEncoderFactory,
        Func<IAudiovisualSessionPlayer> playerFactory, IWorkList workList, Lazy<INavigationService> navigationService, Lazy<ICommandManager> commandManager, Lazy<IMediaContext> mediaContext, Lazy<IOblaRoContext> oblaRoContext)
        : base(tiffPageFactory, editablePdfPageFactory, imageablePdfPageFactory, editablePdfDocumentFactory, imageablePdfDocumentFactory,
               wordDocumentFactory, audioVisualFileFactory, imageFileFactory, imageFactory, audioVisualFactory, playerFactory, workList, navigationService, commandManager, mediaContext, oblaRoContext)
    {
        // These factories are called on each request, so every caller gets its own encoder or
        // waveform provider.
        _ffMpegWaveformProviderFactory = ffMpegWaveformProviderFactory;
        _pcmWaveformProviderFactory = pcmWaveformProviderFactory;
        _ffMpegEncoderFactory = ffMpegEncoderFactory;
    }

    public override TextMetrics GetTextMetrics(string text, ITextFormat format)
    {
        // Measurement is left entirely to the format object; the provider adds no logic of its
        // own.
        return format.GetTextMetrics(text);
    }

    /// <summary>
    /// A new FFmpeg encoder is created for each call.
    /// </summary>
    public override IAudiovisualEncoder GetAudiovisualEncoder() => _ffMpegEncoderFactory();

    /// <summary>
    /// Waveforms always come from the PCM provider factory.
    /// </summary>
    public override IWaveformProvider GetWaveformProvider() => _pcmWaveformProviderFactory();

    /// <summary>
    /// Each call returns a new WPF media player on <paramref name="dispatcher"/>.
    /// </summary>
    public override IAudiovisualPlayer GetAudiovisualPlayer(IAudiovisualInfo info, IDispatcher dispatcher)
        => new WpfAudiovisualPlayer(OblaRoContext.AppSettings.Audiovisuals.Player as NativePlayerSettings ?? new NativePlayerSettings(), dispatcher, new Lazy<IOblaRoContext>(() => OblaRoContext));

    /// <summary>
    /// Forwards to the explicit IWpfMediaProvider implementation, which returns the typed
    /// MediaDrawing; here it is only widened to object.
    /// </summary>
    public override object? GetPlatformDrawing(CanvasDrawing drawing, ICanvasContext canvasContext) => ((IWpfMediaProvider)this).GetPlatformDrawing(drawing, canvasContext);

    public MediaTransform GetPlatformTransform(IMatrix transform, ICanvasContext canvasContext)
    {
        // A null matrix becomes the identity transform.
        var media = transform?.ToWpfTransform() ?? MediaTransform.Identity;
        return FreezeChecked(transform, media);
    }

    public MediaEffect? GetPlatformEffect(Effect effect, ICanvasContext canvasContext)
    {
        // A null effect makes the expression null, which is not true, so the method returns null.
        // CreatePlatformEffect runs only when the effect has no cached WPF instance.
        if (effect?.TryGetPlatformInstance<MediaEffect>(out var media, (e, p) => CreatePlatformEffect(e)) != true)
            return null;

        return FreezeChecked(effect, media);
    }

    MediaDrawing? IWpfMediaProvider.GetPlatformDrawing(CanvasDrawing drawing, ICanvasContext canvasContext)
    {
        MediaDrawing? instance = null;

        // The reference is held for the whole conversion so the drawing stays alive while its
        // fill, stroke and shape are converted. If no hold can be taken, nothing is built.
        if (drawing is null || !drawing.TryHoldReferenceIfAny(out var holding))
            return null;

        using (holding)
        {
            // A drawing filled with a media brush is built on the canvas dispatcher and left
            // unfrozen. An unfrozen Freezable can only be used on the thread that created it.
            if (!IsAllowedToFreeze(drawing))
            {
                return canvasContext.Dispatcher.InvokeChecked(() =>
                    drawing == null || !drawing.TryGetPlatformInstance<MediaDrawing>(out instance, (d, p) => this.CreatePlatformDrawing(d, canvasContext)) ? null : instance);
            }

            // On this path the drawing can be frozen, so it is built on the calling thread and
            // then frozen for cross-thread use.
            return !drawing.TryGetPlatformInstance<MediaDrawing>(out instance, (d, p) => this.CreatePlatformDrawing(d, canvasContext)) ? null : FreezeChecked(drawing, instance);
        }
    }

    public WpfBrush? GetPlatformBrush(DrawingBrush brush, CanvasDrawing owner, ICanvasContext canvasContext)
    {
        WpfBrush? instance = null;

        // A null brush or owner, or an owner that cannot be held, yields null.
        if (brush is null || owner is null || !owner.TryHoldReferenceIfAny(out var holding))
            return null;

        using (holding)
        {
            IDisposable? holding2 = null;
            // A media brush also needs a hold on the brush itself, because its image media must
            // stay alive while the WPF brush is built. The hold is released in the finally block.
            if (brush is MediaBrush && !brush.TryHoldReferenceIfAny(out holding2))
                return null;

            try
            {
                // Media brushes are never freezable, so they always take this dispatcher path.
                if (!IsAllowedToFreeze(brush))
                {
                    return canvasContext.Dispatcher.InvokeChecked(() =>
                                        GetPlatformBrushInternal(brush, owner));
                }

                instance = GetPlatformBrushInternal(brush, owner);
                return FreezeChecked(brush, instance);
            }
            finally
            {
                holding2?.Dispose();
            }
        }
    }

    public MediaPen? GetPlatformStroke(DrawingStroke stroke, CanvasDrawing owner, ICanvasContext canvasContext)
    {
        MediaPen? instance = null;

        if (stroke is null || owner is null || !owner.TryHoldReferenceIfAny(out var holding))
            return null;

        using (holding)
        {
            if (!IsAllowedToFreeze(stroke))
            {
                return canvasContext.Dispatcher.InvokeChecked(() =>
                    !stroke.TryGetPlatformInstance<MediaPen>(out instance, (s, p) => this.CreatePlatformStroke(s, owner, canvasContext)) ? null : instance);
            }

            return !stroke.TryGetPlatformInstance<MediaPen>(out instance, (s, p) => CreatePlatformStroke(s, owner, canvasContext)) ? null : FreezeChecked(stroke, instance);
        }
    }

    public MediaShape? GetPlatformShape(DrawingShape shape, CanvasDrawing owner, ICanvasContext canvasContext)
    {
        MediaShape? instance = null;
        if (shape is null || owner is null || !owner.TryHoldReferenceIfAny(out var holding))
            return null;

        using (holding)
        {
            if (!IsAllowedToFreeze(shape))
            {
                return canvasContext.Dispatcher.InvokeChecked(() =>
                    !shape.TryGetPlatformInstance<MediaShape>(out instance, (s, p) => this.CreatePlatformShape(s, owner, canvasContext)) ? null : instance);
            }

            return !shape.TryGetPlatformInstance<MediaShape>(out instance, (s, p) => CreatePlatformShape(s, owner, canvasContext)) ? null : FreezeChecked(shape, instance);
        }
    }

    /// <summary>
    /// Reuses the cached WPF brush unless it is an image brush whose resolution no longer fits the
    /// owner. In that case it drops the cache and rebuilds the brush through CreatePlatformBrush.
    /// </summary>
    private WpfBrush? GetPlatformBrushInternal(DrawingBrush brush, CanvasDrawing owner)
    {
        if (brush.TryGetPlatformInstance<WpfBrush>(out var instance))
        {
            if (owner is AnnotatedDrawing annotatedDrawing && brush is MediaBrush mediaBrush)
            {
                if( mediaBrush?.Media is IWpfImageMedia)
                {
                    // The left size is what the cached brush currently renders. The right size is
                    // what the annotated owner asks for, snapped to the nearest supported media
                    // resolution.
                    var aspect = mediaBrush.MediaSize.Aspect;
                    var left = (instance as TileBrush).GetSourceSize();
                    var right = annotatedDrawing.TryGetMediaResolution(out var resolution) ? resolution : default;
                    // With a blur on the owner, the requested resolution is scaled by the canvas
                    // resolution scale (1.0 when there is no canvas context).
                    if (owner.Effects.OfType<BlurEffect>().Any())
                        right *= owner.CanvasContext?.ResolutionScale ?? 1.0f;
                    right = MediaContext.GetNearestMediaResolution(right);

                    bool isRightLarger = left.IsLargerThanOrEqual(right);
                    bool isAspectEqual = left.Aspect.IsEquivalent(aspect, Tolerance.Offset(incrementCount: 1e-1f));
                    bool isLargerThanMax = left.LargestDimension > 2500;
                    // This reads as isLargerThanMax || (!left.IsEmpty && isRightLarger). For
                    // example, a cached 1000x500 source kept for a 800x400 request is valid, but
                    // for a 2000x1000 request it is not. A 3000x1500 source is always valid
                    // because it exceeds 2500.
                    bool isValid = isLargerThanMax || !left.IsEmpty && isRightLarger;

                    if (isAspectEqual && isValid)
                        return instance;

                    // Invalidating clears the model's cached instance, so the lookup below runs
                    // the creator again and does not return the stale brush.
                    brush.InvalidatePlatformInstance();
                    instance = null;
                }
            }
        }

        // The creator's second argument is the previously cached instance, if any.
        // CreatePlatformBrush may reuse it.
        return instance ?? (brush.TryGetPlatformInstance<WpfBrush>(out instance, (b, p) => CreatePlatformBrush(b, p, owner)) ? instance: null);
    }

    /// <summary>
    /// Freezing is skipped when the source must stay mutable. A null, already frozen or unfreezable
    /// object is returned unchanged.
    /// </summary>
    private static TFreezable? FreezeChecked<TFreezable>(object source, TFreezable? freezable) where TFreezable : Freezable
    {
        if (!IsAllowedToFreeze(source))
            return freezable;

        if (freezable is not null && !freezable.IsFrozen && freezable.CanFreeze)
            freezable.Freeze();

        return freezable;
    }

    /// <summary>
    /// A media brush, or a drawing whose fill is a media brush, stays unfrozen. Every other source
    /// may be frozen.
    /// </summary>
    private static bool IsAllowedToFreeze(object? source) => source switch
    {
        MediaBrush => false,
        CanvasDrawing drawing => drawing.GetFill() is not MediaBrush,
        _ => true
    };

    /// <summary>
    /// Both supported effects become a WPF BlurEffect. A drop shadow keeps only its blur radius and
    /// uses a box kernel in place of the Gaussian one. Any other effect type yields null.
    /// </summary>
    private static MediaEffect? CreatePlatformEffect(Effect effect) => effect switch
    {
        BlurEffect blurEffect => new MediaBlurEffect { Radius = blurEffect.BlurRadius, RenderingBias = RenderingBias.Performance, KernelType = KernelType.Gaussian },
        DropShadowEffect shadowEffect => new MediaBlurEffect { Radius = shadowEffect.BlurRadius, RenderingBias = RenderingBias.Performance, KernelType = KernelType.Box },
        _ => null
    };

    private MediaDrawing CreatePlatformDrawing(CanvasDrawing drawing, ICanvasContext canvasContext)
    {
        // The fill brush is stored in a variable named geometry; it becomes the GeometryDrawing's
        // brush.
        var geometry = GetPlatformBrush(drawing.GetFill(), drawing, canvasContext);
        var pen = GetPlatformStroke(drawing.GetStroke(), drawing, canvasContext);
        var shape = GetPlatformShape(drawing.Shape, drawing, canvasContext);

        // Arrow geometry already includes the stroke's width (see CreateArrowGeometry). So the
        // stroke's brush fills the outline, and no pen is applied, which would thicken it a second
        // time.
        if (drawing.Shape is OblaRo.Drawing.Shapes.Arrow && pen is not null)
        {
            geometry = pen.Brush;
            pen = null;
        }

        return new GeometryDrawing(geometry, pen, shape);
    }

    private MediaShape CreatePlatformShape(DrawingShape shape, CanvasDrawing owner, ICanvasContext canvasContext)
    {
        Guard.IsNotNull(shape);
        Guard.IsNotNull(owner);

        var stroke = owner.GetStroke();
        // Rounded rectangles and ellipses are approximated by polygons with this configured number
        // of segments.
        var segmentCount = OblaRoContext.AppSettings.Presentation.RoundedShapeSegments;

        MediaShape WarnUnsupportedShape(DrawingShape unsupported)
        {
            Log.Warning($"Unsupported shape type: {unsupported.GetType().Name}", Logging.LogAspect.Media);
            return MediaGeometry.Empty;
        }

        // Case order matters: a rounded rectangle must match before the plain Rectangle case,
        // which uses only the shape's bounds. Lines and polylines stay open and unfilled, while
        // polygons and triangle strips are closed and filled. Unknown types log a warning and draw
        // nothing.
        return shape switch
        {
            Arrow arrow => CreateArrowGeometry(arrow, owner, canvasContext),
            TextBoundary textShape => textShape.GetTextMetrics().Geometry,
            Rectangle rectangle when rectangle.HasRoundedCorners => CreateStreamGeometry(rectangle.ToOutline(segmentCount), stroke, isClosed: true, isFilled: true),
            Rectangle rectangle => new RectangleGeometry(shape.Bounds.ToRect()),
            Ellipse ellipse => CreateStreamGeometry(ellipse.ToOutline(segmentCount), stroke, isClosed: true, isFilled: true),
            Svg svg => CreateSvgGeometry(svg),
            Polyline or Line => CreateStreamGeometry(shape, stroke, isClosed: false, isFilled: false),
            Polygon or TriangleStrip => CreateStreamGeometry(shape, stroke, isClosed: true, isFilled: true),
            _ => WarnUnsupportedShape(shape),
        };
    }

    private MediaPen? CreatePlatformStroke(DrawingStroke? stroke, CanvasDrawing owner, ICanvasContext canvasContext)
    {
        if( stroke is null )
            return null;
        else 
            return new MediaPen(GetPlatformBrush(stroke.Brush, owner, canvasContext), stroke.Thickness)
            {
                LineJoin = stroke.JointStyle.ToWpfPenLineJoin(),
                StartLineCap = stroke.JointStyle.ToWpfPenLineCap(),
                EndLineCap = stroke.JointStyle.ToWpfPenLineCap()
            };
    }

    private WpfBrush? CreatePlatformBrush(DrawingBrush brush, object? previous, CanvasDrawing owner)
    {
        WpfBrush? value = null;
        IDisposable? holding = null;

        // When the brush cannot be held, null is returned and nothing is created.
        if (brush is MediaBrush && !brush.TryHoldReferenceIfAny(out holding))
            return null;

        try
        {
            // Image-backed media brushes get the resolution-aware path only for annotated owners.
            // Other media brushes with media fall through to the generic ToWpfBrush conversion,
            // and a media brush without media yields no brush.
            value = brush switch
            {
                DrawingSolidColorBrush solidBrush => CreateBrush(solidBrush, previous),
                MediaBrush { Media: IWpfImageMedia image } mediaBrush when owner is AnnotatedDrawing annotatedDrawing => CreateBrush(mediaBrush, image, previous, annotatedDrawing),
                MediaBrush { Media: null } => null,
                _ => brush?.ToWpfBrush()
            };
        }
        catch (Exception e)
        {
            // Any failure while building, including a failed guard in CreateBrush, is logged and
            // leaves value null, so the caller sees no brush and no exception.
            Log.Handle(e, Logging.LogAspect.Media, false);
        }
        finally
        {
            holding?.Dispose();
        }
        return value;
    }

    /// <summary>
    /// The previous solid brush is returned as-is when its colour already matches. This keeps the
    /// cached WPF object instead of allocating an equal one.
    /// </summary>
    private static MediaSolidColorBrush? CreateBrush(DrawingSolidColorBrush brush, object? previous) => previous is MediaSolidColorBrush { Color: var color } swb && color == brush.Color.ToWpfColor()
        ? swb
        : brush?.ToWpfBrush();

    private TileBrush? CreateBrush(MediaBrush brush, IWpfImageMedia? image, object? previous, AnnotatedDrawing owner)
    {
        if (image is null)
            image = brush.Media as IWpfImageMedia;

        if (image is null)
            return null;

        var targetAspect = brush.MediaSize.Aspect;
        ImageBrush? target = previous as ImageBrush;
        // With no previous ImageBrush, left is the default size.
        var left = target?.GetSourceSize() ?? default;
        var right = owner.TryGetMediaResolution(out var resolution) ? resolution : default;
        if (owner.Effects.OfType<BlurEffect>().Any())
            right *= owner.CanvasContext?.ResolutionScale ?? 1.0f;
        right = MediaContext.GetNearestMediaResolution(right);

        var isAspectEqual = left.Aspect.IsEquivalent(targetAspect, Tolerance.Offset(incrementCount: 1e-1f));

        var sourceResolution = image.Resolution;
        // isSmaller is true when the image has more pixels than the previous brush renders,
        // meaning a sharper brush could still be made.
        var isSmaller = sourceResolution.IsLargerThan(left);
        var isRightLarger = left.IsLargerThanOrEqual(right);
        var isAtLarge = left.LargestDimension > 2500;
        // The previous brush is kept if it covers the request, exceeds 2500 pixels on a side, or
        // already shows the image at full resolution, and its aspect also matches.
        bool isValid = !left.IsEmpty && isRightLarger || isAtLarge || !isSmaller;

        if (!isAspectEqual || !isValid)
        {
            // Before a new brush is built, the requested area must not exceed the configured
            // maximum. For example, a 4000x3000 request is 12,000,000 pixels. If the guard fails,
            // the exception ends in CreatePlatformBrush's handler.
            long pixelCount = right.Area;
            var pixelMax = OblaRoContext.AppSettings.Presentation.MediaMaxPixelCount;
            var isPixelCountValid = pixelCount <= pixelMax;
            Guard.IsTrue(isPixelCountValid);
            target = (ImageBrush)image.ToWpfBrush(brush);
        }

        var viewport = brush.Viewport.NormalizedBounds;
        // An invalid normalized viewport falls back to the whole image, the unit extent from 0 to
        // 1.
        if (!viewport.IsValid)
            viewport = new Extent(0.0f, 0.0f, 1.0f, 1.0f);

        var sourceSize = target.GetSourceSize();
        // The resolution actually used is recorded on the model brush before the view is applied.
        brush.BrushResolution = sourceSize;
        target.SetView(new(sourceSize, viewport));

        return target;
    }

    /// <summary>
    /// Joins are smoothed only for a round joint style; a null stroke gives sharp joins.
    /// </summary>
    private static MediaShape CreateStreamGeometry(DrawingShape shape, DrawingStroke stroke, bool isClosed, bool isFilled) => CreateStreamGeometry(shape.Points.Select(i => i.ToWpfPoint()).ToArray(), isClosed, isFilled, isRounded: stroke?.JointStyle == StrokeJointStyle.Round, isTriangleStrip: shape is TriangleStrip);

    private static MediaShape CreateStreamGeometry(Point[] points, bool isClosed, bool isFilled, bool isRounded, bool isTriangleStrip)
    {
        // Fewer than two points cannot form a figure, so empty geometry is returned.
        if (points.Length < 2)
            return MediaGeometry.Empty;

        // A two-point triangle strip skips this branch and is drawn as a single closed stream
        // figure.
        if (isTriangleStrip && points.Length >= 3)
        {
            MediaGeometry geometry = MediaGeometry.Empty;
            for (int i = 2; i < points.Length; i++)
            {
                // The order of the last two vertices alternates so every triangle keeps the same
                // winding. With four points, i=2 gives triangle (0,1,2) and i=3 gives (1,3,2).
                var p1 = i % 2 == 0 ? i - 1 : i;
                var p2 = i % 2 == 0 ? i : i - 1;
                if (p1 >= points.Length)
                    p1 = 0;
                if (p2 >= points.Length)
                    p2 = 0;

                PathGeometry triangle = new PathGeometry
                {
                    Figures =
                    [
                        new PathFigure
                    {
                        // The edges are added unstroked, so only the filled union is visible.
                        StartPoint = points[i - 2],
                        Segments =
                        [
                            new LineSegment(points[p1], false),
                            new LineSegment(points[p2], false)
                        ],
                        IsClosed = true
                    }
                ]
                };

                // Each triangle is merged into the running result, so overlapping triangles form
                // one area.
                geometry = MediaGeometry.Combine(geometry, triangle, GeometryCombineMode.Union, MediaTransform.Identity);
            }

            return geometry;
        }

        // The nonzero fill rule fills self-intersecting outlines solidly.
        var streamGeometry = new StreamGeometry
        {
            FillRule = FillRule.Nonzero
        };

        using (var context = streamGeometry.Open())
        {
            // One figure runs from the first point through all the others. Closing and filling
            // follow the caller's flags.
            context.BeginFigure(points[0], isFilled, isClosed);
            context.PolyLineTo(new List<Point>(points.Skip(1)), isStroked: true, isSmoothJoin: isRounded);
        }
        return streamGeometry;
    }

    /// <summary>
    /// Turns the arrow into one filled outline that already includes the stroke width, so the
    /// caller fills it with the stroke brush and uses no pen.
    /// </summary>
    private MediaShape CreateArrowGeometry(Arrow arrow, CanvasDrawing drawing, ICanvasContext canvasContext)
    {
        var baseStroke = drawing.GetStroke();
        float thickness = baseStroke.Thickness;

        // The arrow's outline at the stroke thickness becomes a closed, filled polygon.
        var outline = CreateStreamGeometry(arrow.ToOutline(thickness).Points.ToArray().Select(i => i.ToWpfPoint()).ToArray(), isClosed: true, isFilled: true, isRounded: baseStroke.JointStyle == StrokeJointStyle.Round, isTriangleStrip: false);

        // The pen must use mitered joins. A stroke with any other joint style is deep-copied first
        // so the drawing's own stroke is not changed.
        var pathPenStroke = baseStroke.JointStyle == StrokeJointStyle.Mitered
            ? baseStroke
            : baseStroke.Clone(deepCopy: true);

        pathPenStroke.JointStyle = StrokeJointStyle.Mitered;

        var glyphPen = GetPlatformStroke(pathPenStroke, drawing, canvasContext);

        double width = 1e-4;
        // The outline is widened by the mitered pen and united with the plain outline. The union
        // is then flattened into line segments at a relative tolerance of 1e-4.
        var widenedPath = outline.GetWidenedPathGeometry(glyphPen, width, ToleranceType.Relative);
        var outlinedPath = outline.GetOutlinedPathGeometry(width, ToleranceType.Relative);
        var flattenedPath = new CombinedGeometry(GeometryCombineMode.Union, widenedPath, outlinedPath).GetFlattenedPathGeometry(width, ToleranceType.Relative);

        return flattenedPath;
    }

    private static MediaShape CreateSvgGeometry(Svg svg)
    {
        // Svg.Data is parsed as WPF path markup through the Geometry type converter. Null data is
        // parsed as an empty string, and a failed conversion gives empty geometry.
        var geometry = TypeDescriptor.GetConverter(typeof(MediaGeometry)).ConvertFrom(svg.Data ?? string.Empty) as MediaGeometry;

        if (geometry is null)
            return MediaGeometry.Empty;

        // Cloning gives this shape its own geometry instance, separate from the one the converter
        // returned.
        geometry = geometry.Clone();
        // An svg with no size takes on the bounds of its parsed geometry, which changes the model
        // object.
        if (svg.Size.IsEmpty)
            svg.FitWithinBounds(geometry.Bounds.ToExtent());

        return geometry;
    }
}
