using OblaRo.Graphics.Interaction;
using SkiaSharp;

namespace OblaRo.Graphics.Rendering;

/// <summary>
/// Draws the pointing and reveal effects: the laser pointer, the spotlight, and the magnifier.
/// </summary>
public static class SkiaEffectExtensions
{
    /// <summary>
    /// Also the pause after which a new pointer position starts a fresh stroke, whatever the
    /// persistence.
    /// </summary>
    private const float LaserTrailLifetime = 0.35f;

    private const float MaxFalloff = 0.75f;
    private const float MaxFoldBack = 0.4f;
    private const float MaxFringe = 0.05f;
    /// <summary>
    /// The power of the lens profile at flatCenter 0; 2 gives a sphere's profile.
    /// </summary>
    private const float SpherePower = 2f;
    private const float FlattestPower = 16f;

    private const float SpotlightFeather = 0.3f;
    /// <summary>
    /// The band's minimum width in screen pixels, used when the box's smaller side is too short.
    /// </summary>
    private const float SpotlightMinFeather = 16f;

    private static readonly System.Diagnostics.Stopwatch LaserClock = System.Diagnostics.Stopwatch.StartNew();
    private static readonly System.Collections.Generic.List<LaserSample> LaserTrail = new();
    private static int _laserStroke;
    private static readonly SKPath LaserSegmentPath = new();
    private static SKPoint? _lastLaserPoint;
    private static float _lastLaserTime;
    private readonly record struct LaserSample(SKPoint Point, float Time, float Lifetime, int Stroke);

    /// <summary>
    /// Alpha is clamped to [0, 1] first, so the byte cast never wraps.
    /// </summary>
    private static SKColor A(SKColor c, float alpha) => c.WithAlpha((byte)(System.Math.Clamp(alpha, 0f, 1f) * 255f));

    /// <summary>
    /// The byte casts assume t lies in [0, 1]. Callers pass at most 0.45 of an age that is itself
    /// at most 1.
    /// </summary>
    private static SKColor Lerp(SKColor a, SKColor b, float t) => new(
        (byte)(a.Red + (b.Red - a.Red) * t),
        (byte)(a.Green + (b.Green - a.Green) * t),
        (byte)(a.Blue + (b.Blue - a.Blue) * t),
        (byte)(a.Alpha + (b.Alpha - a.Alpha) * t));

    private static float Hash(int n)
    {
        // Int arithmetic here wraps on overflow under the default unchecked context. Masking with
        // `int.MaxValue` clears the sign bit, and dividing by 2^31 maps the result into [0, 1).
        n = (n << 13) ^ n;
        return ((n * (n * n * 15731 + 789221) + 1376312589) & int.MaxValue) / 2147483648f;
    }

    /// <summary>
    /// Paints the laser pointer at canvas coordinates <paramref name="center"/>: a fading trail of the last
    /// spot positions, then a flickering dot that gutters like a hand-held laser.
    /// </summary>
    public static void DrawLaserPointer(this SKCanvas canvas, SKPoint center, SKColor color, float trailPersistence = 1f)
    {
        const float radius = 10f;
        var now = (float)LaserClock.Elapsed.TotalSeconds;
        // The flicker swings between about 0.70 and 1.02. Anything above 1 is clamped by `A` when
        // it becomes an alpha.
        var flicker = 0.86f + 0.10f * System.MathF.Sin(now * 11.3f) + 0.06f * System.MathF.Sin(now * 27.7f);

        // The lifetime never falls below `LaserTrailLifetime`: a persistence under 1 reads as 1.
        // For example, a persistence of 3 keeps each sample for 1.05 s.
        var lifetime = LaserTrailLifetime * System.Math.Max(trailPersistence, 1f);
        UpdateLaserTrail(center, now, lifetime);
        DrawLaserTrail(canvas, color, radius, now);
        DrawLaserDot(canvas, center, color, radius, flicker, now);
    }

    private static void UpdateLaserTrail(SKPoint center, float now, float lifetime)
    {
        var trail = LaserTrail;
        // Each sample expires by its own stored lifetime, so samples taken under different
        // persistence values age out independently.
        trail.RemoveAll(s => now - s.Time > s.Lifetime);

        var previous = _lastLaserPoint;
        // Moves of 2 pixels or less are ignored, and `_lastLaserTime` is not refreshed. A pointer
        // held still for longer than the trail lifetime therefore starts a new stroke when it
        // moves again.
        if (previous is { } last && SKPoint.Distance(last, center) <= 2f)
        {
            // Stationary (even under jitter) - the held position is already in the trail.
            return;
        }

        // After a pause longer than the trail lasts, the new position does not join the old one.
        if (now - _lastLaserTime > LaserTrailLifetime)
        {
            // Dropping `previous` also keeps the start sample out, so the old trail's end and the
            // new point are never bridged.
            previous = null;
        }

        _lastLaserPoint = center;
        _lastLaserTime = now;

        // The point continues the current stroke only when the trail ends at the previous position and the
        // lifetime has not shrunk; otherwise a new stroke starts, from the previous position when there is one.
        var stroke = _laserStroke;
        // The trail continues only when its newest sample is exactly the last recorded position. A
        // pause that cleared `previous`, or samples that have all expired, start a new stroke
        // instead.
        var continues = trail.Count > 0 && previous is { } end && trail[^1].Point == end;
        // A shorter lifetime than the trail's newest sample starts a new stroke. Otherwise the new
        // samples, expiring sooner, would vanish out of the middle of a longer-lived stroke and
        // break it apart.
        if (!continues || lifetime < trail[^1].Lifetime)
        {
            stroke = ++_laserStroke;
            if (previous is { } start)
            {
                // The new stroke's first sample is the previous position, stamped now, so the move
                // from there to `center` still draws as one segment. Without it a fresh stroke
                // would hold a single point and draw nothing until the next move.
                trail.Add(new LaserSample(start, now, lifetime, stroke));
            }
        }

        trail.Add(new LaserSample(center, now, lifetime, stroke));
    }

    private static void DrawLaserTrail(SKCanvas canvas, SKColor color, float radius, float now)
    {
        var trail = LaserTrail;
        if (trail.Count < 2)
        {
            return;
        }

        // A wide soft glow, and a narrower core over it.
        using var outer = SKMaskFilter.CreateBlur(SKBlurStyle.Normal, radius * 0.6f);
        using var inner = SKMaskFilter.CreateBlur(SKBlurStyle.Normal, radius * 0.15f);
        using var glowPaint = new SKPaint { IsAntialias = true, Style = SKPaintStyle.Stroke, StrokeCap = SKStrokeCap.Butt, MaskFilter = outer };
        using var corePaint = new SKPaint { IsAntialias = true, Style = SKPaintStyle.Stroke, StrokeCap = SKStrokeCap.Butt, MaskFilter = inner };

        for (var i = 0; i < trail.Count - 1; i++)
        {
            var sample = trail[i];

            // A segment across the seam between two strokes is never drawn: the laser did not travel it.
            if (trail[i + 1].Stroke != sample.Stroke)
            {
                continue;
            }

            var previous = sample.Point;
            var point = trail[i + 1].Point;

            // The neighbours within the same stroke shape the curve; at a stroke's ends the segment's own
            // end points stand in for them.
            SKPoint prev = previous;
            SKPoint next = point;
            if (i > 0 && trail[i - 1].Stroke == sample.Stroke)
            {
                prev = trail[i - 1].Point;
            }

            if (i + 2 < trail.Count && trail[i + 2].Stroke == sample.Stroke)
            {
                next = trail[i + 2].Point;
            }

            if (!TryCatmullRomControls(prev, previous, point, next, out var c1, out var c2))
            {
                continue;
            }

            // Thin toward the tail, and fade with age, so the tail tapers smoothly.
            var age = System.Math.Clamp(1f - (now - sample.Time) / sample.Lifetime, 0f, 1f);
            age *= age;

            // One path is reused for every segment and reset each time instead of being allocated
            // per segment. It lives in static state, as does the whole trail, which is shared by
            // every canvas that calls this.
            LaserSegmentPath.Reset();
            LaserSegmentPath.MoveTo(previous);
            LaserSegmentPath.CubicTo(c1, c2, point);

            glowPaint.StrokeWidth = radius * (0.4f + 1.2f * age);
            glowPaint.Color = A(color, 0.2f * age);
            canvas.DrawPath(LaserSegmentPath, glowPaint);

            // The core, whiter toward the current point, fading to nothing at the tail.
            corePaint.StrokeWidth = radius * (0.12f + 0.35f * age);
            corePaint.Color = A(Lerp(color, SKColors.White, 0.45f * age), 0.5f * age);
            canvas.DrawPath(LaserSegmentPath, corePaint);
        }
    }

    /// <summary>
    /// Control points for drawing p1→p2 as a cubic Bézier that approximates a Catmull-Rom spline through
    /// p0→p1→p2→p3 (open at the ends). Returns false for degenerate segments (duplicate neighbors).
    /// </summary>
    private static bool TryCatmullRomControls(
        SKPoint p0, SKPoint p1, SKPoint p2, SKPoint p3,
        out SKPoint c1, out SKPoint c2)
    {
        // The square roots of the chord lengths give the centripetal Catmull-Rom parameterisation.
        // Each l is a distance to the power 0.5, and `l * l` below is the plain distance.
        var l01 = System.MathF.Sqrt(SKPoint.Distance(p0, p1));
        var l12 = System.MathF.Sqrt(SKPoint.Distance(p1, p2));
        var l23 = System.MathF.Sqrt(SKPoint.Distance(p2, p3));

        c1 = p1;
        c2 = p2;

        // A zero-length middle segment has no direction to curve along, so the caller skips it.
        if (l12 < 0.001f)
        {
            return false;
        }

        // When p0 coincides with p1, as it does at a stroke's start, c1 stays at p1 and the
        // segment leaves p1 without a tangent from behind. c2 is handled the same way at the far
        // end.
        if (l01 >= 0.001f)
        {
            var a = l01 * l01;
            var b = l12 * l12;
            var d = 3f * l01 * (l01 + l12);
            c1 = new SKPoint(
                (a * p2.X - b * p0.X + (2f * a + 3f * l01 * l12 + b) * p1.X) / d,
                (a * p2.Y - b * p0.Y + (2f * a + 3f * l01 * l12 + b) * p1.Y) / d);
        }

        if (l23 >= 0.001f)
        {
            var a = l23 * l23;
            var b = l12 * l12;
            var d = 3f * l23 * (l23 + l12);
            c2 = new SKPoint(
                (a * p1.X - b * p3.X + (2f * a + 3f * l23 * l12 + b) * p2.X) / d,
                (a * p1.Y - b * p3.Y + (2f * a + 3f * l23 * l12 + b) * p2.Y) / d);
        }

        return true;
    }

    /// <summary>
    /// The dot: a dark halo, a coloured glow, seven thin beams around the spot that drop out and change
    /// length at random 24 times a second, then a hot white core.
    /// </summary>
    private static void DrawLaserDot(SKCanvas canvas, SKPoint center, SKColor color, float radius, float flicker, float now)
    {
        using var halo = SKMaskFilter.CreateBlur(SKBlurStyle.Normal, radius * 0.8f);
        using var haloPaint = new SKPaint { IsAntialias = true, Color = new SKColor(0, 0, 0, 55), MaskFilter = halo };
        canvas.DrawCircle(center, radius * 2.1f, haloPaint);

        SKColor[] dotColors =
        {
            A(SKColors.White, 0.9f * flicker), A(color, 0.95f * flicker), A(color, 0.35f * flicker),
            A(color, 0.08f * flicker), A(color, 0f)
        };
        float[] stops = { 0f, 0.18f, 0.42f, 0.72f, 1f };

        using var glow = SKShader.CreateRadialGradient(center, radius * 3.5f, dotColors, stops, SKShaderTileMode.Clamp);
        using var glowPaint = new SKPaint { IsAntialias = true, Shader = glow };
        canvas.DrawCircle(center, radius * 3.5f, glowPaint);

        // The beams: thin lines slowly turning around the spot, each one's length and brightness
        // picked anew on every tick.
        const int beams = 7;
        const int gutterPerSecond = 24;
        var phase = now * 0.9f;
        // Beam choices change only when this whole tick count advances, 24 times a second. Within
        // a tick every beam hashes to the same value, so frames drawn faster than that show the
        // same pattern.
        var motion = (int)(now * gutterPerSecond);
        using var beamTaper = SKMaskFilter.CreateBlur(SKBlurStyle.Normal, radius * 0.1f);
        using var beamPaint = new SKPaint { IsAntialias = true, Style = SKPaintStyle.Stroke, StrokeCap = SKStrokeCap.Round, StrokeWidth = radius * 0.14f, MaskFilter = beamTaper };

        // 2π divided by 7, spacing the beams evenly around the dot.
        const float beamAngleStep = 6.2831855f / beams;
        for (var i = 0; i < beams; i++)
        {
            // About a quarter of the beams drop out on each tick, so the pattern isn't visibly rigid.
            var gutter = Hash(i * 17 + motion * 131);
            if (gutter < 0.25f)
            {
                continue;
            }

            (var sin, var cos) = System.MathF.SinCos(phase + i * beamAngleStep + gutter * 0.4f);
            var inner = radius * 0.4f;
            var outer = radius * (1.5f + 2.2f * gutter);
            beamPaint.Color = A(SKColors.White, (0.08f + 0.3f * gutter) * flicker);
            canvas.DrawLine(center.X + cos * inner, center.Y + sin * inner,
                            center.X + cos * outer, center.Y + sin * outer, beamPaint);
        }

        // The hot core, over the beams' crossing.
        glowPaint.Shader = null;
        glowPaint.Color = A(SKColors.White, 0.85f * flicker);
        canvas.DrawCircle(center, radius * 0.3f, glowPaint);

        // The point of light itself, a steady white.
        glowPaint.Color = A(SKColors.White, 0.95f);
        canvas.DrawCircle(center, radius * 0.14f, glowPaint);
    }

    /// <summary>
    /// Draws the magnifier at canvas coordinates <paramref name="center"/>: a circular lens showing the
    /// canvas enlarged by <paramref name="zoom"/> around its centre, with everything outside the lens dimmed.
    /// <paramref name="surface"/> is the surface the glass snapshots what's behind it from; without one the
    /// canvas's own surface is used. Without refraction, a surface to snapshot, or the lens shader, the
    /// glass is drawn flat as a plain zoomed backdrop.
    /// </summary>
    /// <param name="refraction">How strongly the glass bends light at the rim, 0 to 1; out of range reads as the nearer limit.</param>
    /// <param name="flatCenter">How flat the middle of the lens stays, 0 to 1; out of range reads as the nearer limit.</param>
    /// <param name="fringe">How far the lens spreads the light's colours apart at the rim, 0 to 1; out of range reads as the nearer limit.</param>
    /// <param name="foldsAtRim">Whether the rim turns the image back rather than drawing the surroundings in.</param>
    /// <param name="fringeSaturation">How far the fringe keeps its colours, 0 to 1: 1 is the full colour, 0 only its light and dark.</param>
    /// <param name="fringeBrightness">How bright the fringe comes, 0 to 1: 1 as bright as it falls, 0 black where the colours part most.</param>
    public static void DrawMagnifier(this SKCanvas canvas, SKPoint center, float lensRadius, float zoom,
        float refraction = 0f, float flatCenter = 0f, float fringe = 0f, bool foldsAtRim = false, float fringeSaturation = 1f, float fringeBrightness = 1f, SKSurface? surface = null)
    {
        // The lens is drawn in device space, so the centre is mapped through the canvas's current matrix first.
        center = canvas.TotalMatrix.MapPoint(center);

        // Saves the matrix and clip so the identity matrix set next is undone when the method
        // returns.
        using var _ = new SKAutoCanvasRestore(canvas, doSave: true);
        canvas.SetMatrix(SKMatrix.CreateIdentity());

        using var lens = new SKPath();
        lens.AddCircle(center.X, center.Y, lensRadius);

        // Refraction is scaled to at most 0.75 when the rim draws the surroundings in, and 0.4
        // when it folds back. Keeping the first below 1 keeps `1 - bend` positive in the reach
        // calculation and in the shader's division.
        var bend = System.Math.Clamp(refraction, 0f, 1f) * (foldsAtRim ? MaxFoldBack : MaxFalloff);
        var spread = System.Math.Clamp(fringe, 0f, 1f) * MaxFringe;

        // The frame behind the glass, snapshotted before the lens draws over it.
        var sourceBounds = default(SKRectI);
        // Requiring a positive zoom and lens radius here keeps the reach calculation free of
        // division by zero or a negative size. In those cases, or when the bend is 0, no snapshot
        // is taken and the flat glass is drawn.
        using var source = bend > 0f && zoom > 0f && lensRadius > 0f
            ? CaptureLensSource(canvas, surface, center, lensRadius, zoom, bend, foldsAtRim, out sourceBounds)
            : null;

        // The dimming is clipped to everything outside the lens, so the lens interior keeps full
        // brightness for the glass drawn over it.
        canvas.Save();
        canvas.ClipPath(lens, SKClipOperation.Difference, antialias: true);
        using (var shade = new SKPaint { Color = SKColors.Black.WithAlpha(128) })
        {
            canvas.DrawPaint(shade); // dims everything outside the lens
        }
        canvas.Restore();

        if (source is not null && LensEffect.Value is { } effect)
        {
            // From a sphere's profile at 0 to the flattest middle at 1.
            var power = SpherePower * System.MathF.Pow(FlattestPower / SpherePower, System.Math.Clamp(flatCenter, 0f, 1f));

            DrawRefractingLens(canvas, effect, source, sourceBounds, center, lensRadius, zoom, bend, power, spread, foldsAtRim,
                System.Math.Clamp(fringeSaturation, 0f, 1f), System.Math.Clamp(fringeBrightness, 0f, 1f));
        }
        else
        {
            // The flat glass: inside the lens, whatever was drawn so far, scaled about the lens's centre.
            canvas.Save();
            canvas.ClipPath(lens, SKClipOperation.Intersect, antialias: true);

            // Scaling about the lens centre keeps the point under the centre fixed while the rest
            // spreads outward.
            var matrix = SKMatrix.CreateScale(zoom, zoom, center.X, center.Y);
            using var zoomFilter = SKImageFilter.CreateMatrix(matrix, new SKSamplingOptions(SKCubicResampler.Mitchell));

            // A backdrop layer filters everything drawn so far, so the lens shows the page plus the
            // annotations on it. Mitchell-Netravali softens a zoomed page a little rather than ringing at its edges.
            var layer = new SKCanvasSaveLayerRec { Backdrop = zoomFilter };
            // Nothing is drawn into the layer; restoring it composites the backdrop, which is
            // everything already under the clip run through the zoom filter.
            canvas.SaveLayer(ref layer);
            canvas.Restore(); // closes the backdrop layer, drawing it
            canvas.Restore();
        }

        using (var rim = new SKPaint
        {
            IsAntialias = true,
            Style = SKPaintStyle.Stroke,
            StrokeWidth = 3f,
            Color = new SKColor(255, 255, 255, 190)
        })
        {
            canvas.DrawCircle(center, lensRadius, rim);
        }

        using (var halo = SKMaskFilter.CreateBlur(SKBlurStyle.Normal, 8f))
        using (var shadow = new SKPaint
        {
            IsAntialias = true,
            Style = SKPaintStyle.Stroke,
            StrokeWidth = 8f,
            Color = new SKColor(0, 0, 0, 80),
            MaskFilter = halo
        })
        {
            canvas.DrawCircle(center, lensRadius, shadow);
        }

        DrawMagnifierGlassChrome(canvas, center, lensRadius);
    }

    /// <summary>
    /// Snapshots the part of the surface the lens can reach: the square around the lens that the
    /// refracted view can show, clipped to the canvas's device clip. Returns null, with no snapshot,
    /// when there is no surface, no lens shader, or nothing inside the clip.
    /// </summary>
    private static SKImage? CaptureLensSource(
        SKCanvas canvas, SKSurface? surface, SKPoint center, float lensRadius, float zoom, float bend, bool foldsAtRim,
        out SKRectI bounds)
    {
        bounds = default;
        // Falls back to the canvas's own surface. A canvas without one, such as a recording
        // canvas, yields null here.
        surface ??= canvas.Surface;

        if (surface is null || LensEffect.Value is null)
        {
            return null;
        }

        // Where the rim draws the surroundings in, the lens shows more than the zoom alone would, so the
        // reach grows with the bend; two pixels more cover the anti-aliased rim.
        var reach = lensRadius / (zoom * (foldsAtRim ? 1f : 1f - bend)) + 2f;
        var square = SKRectI.Ceiling(new SKRect(center.X - reach, center.Y - reach, center.X + reach, center.Y + reach));
        // The square is cut to the device clip, since pixels outside it cannot be snapshotted.
        bounds = SKRectI.Intersect(square, canvas.DeviceClipBounds);
        // An empty intersection returns null, which sends the caller to the flat glass.
        return bounds.IsEmpty ? null : surface.Snapshot(bounds);
    }

    /// <summary>
    /// Draws the refracting lens through the runtime shader: the snapshot sampled cubically where the glass
    /// enlarges it, and bilinearly for the averaged taps where one screen pixel covers several frame pixels.
    /// </summary>
    private static void DrawRefractingLens(
        SKCanvas canvas, SKRuntimeEffect effect, SKImage source, SKRectI sourceBounds, SKPoint center, float lensRadius,
        float zoom, float bend, float power, float spread, bool foldsAtRim, float fringeSaturation, float fringeBrightness)
    {
        // The snapshot's pixel (0, 0) belongs at the bounds' top-left in device space. This
        // translation lets the shader sample it with device coordinates, the same space as the
        // `center` uniform.
        var placement = SKMatrix.CreateTranslation(sourceBounds.Left, sourceBounds.Top);
        // Decal tiling makes samples that fall outside the snapshot transparent instead of
        // smearing its edge pixels outward.
        using var drawn = source.ToShader(SKShaderTileMode.Decal, SKShaderTileMode.Decal, new SKSamplingOptions(SKCubicResampler.Mitchell), placement);
        using var averaged = source.ToShader(SKShaderTileMode.Decal, SKShaderTileMode.Decal, new SKSamplingOptions(SKFilterMode.Linear), placement);

        var uniforms = new SKRuntimeEffectUniforms(effect)
        {
            ["center"] = center,
            ["radius"] = lensRadius,
            ["zoom"] = zoom,
            ["bend"] = bend,
            ["power"] = power,
            ["fringe"] = spread,
            ["fold"] = foldsAtRim ? 1f : 0f,
            ["fringeSaturation"] = fringeSaturation,
            ["fringeBrightness"] = fringeBrightness
        };
        // The child names must match the `uniform shader` names in the SkSL, as must the uniform
        // names above.
        var children = new SKRuntimeEffectChildren(effect)
        {
            ["content"] = drawn,
            ["averaged"] = averaged
        };

        using var shader = effect.ToShader(uniforms, children);
        using var paint = new SKPaint { IsAntialias = true, Shader = shader };
        // The circle limits the shader to the lens; the dimming drawn earlier lies outside it.
        canvas.DrawCircle(center, lensRadius, paint);
    }

    /// <summary>
    /// The magnifier's lens in SkSL: per pixel, where the glass shows the frame from, averaged over several
    /// taps where one pixel spans more than one frame pixel, with the red and blue channels seen through
    /// slightly smaller and larger lenses for the colour fringe.
    /// </summary>
    private const string LensSksl =
        "uniform shader content;     // the frame, cubic: where the glass enlarges it\r\n" +
        "uniform shader averaged;    // the frame, bilinear: where a pixel averages several taps\r\n" +
        "uniform float2 center;\r\n" +
        "uniform float radius;\r\n" +
        "uniform float zoom;\r\n" +
        "uniform float bend;\r\n" +
        "uniform float power;\r\n" +
        "uniform float fringe;\r\n" +
        "uniform float fold;         // 1: the rim turns the image back; 0: it draws the surroundings in\r\n" +
        "uniform float fringeSaturation;   // 1: the fringe in full colour; 0: only its light and dark\r\n" +
        "uniform float fringeBrightness;   // 1: as bright as it falls; 0: black where the colours part most\r\n" +
        "\r\n" +
        "const int MaxTaps = 16;\r\n" +
        "\r\n" +
        "// the three-lens picture `fringed`, toned: what it adds to green's lens alone (`plain`)\r\n" +
        "// loses its hue and its brightness as asked\r\n" +
        "half3 toned(half3 fringed, half3 plain) {\r\n" +
        "    half3 parted = fringed - plain;\r\n" +
        "    half grey = dot(parted, half3(0.2126, 0.7152, 0.0722));\r\n" +
        "    half3 kept = mix(half3(grey), parted, half(fringeSaturation));\r\n" +
        "    half most = min(max(abs(parted.r), abs(parted.b)), 1.0);\r\n" +
        "    return clamp((plain + kept) * (1.0 - half(1.0 - fringeBrightness) * most), 0.0, 1.0);\r\n" +
        "}\r\n" +
        "\r\n" +
        "// the frame offset shown at lens offset q, through a lens 1 / scale the size of green's\r\n" +
        "float2 shown(float2 q, float scale) {\r\n" +
        "    float r = min(length(q) / radius, 1.0) * scale;\r\n" +
        "    float falloff = 1.0 - sqrt(max(1.0 - pow(r, power), 0.0));\r\n" +
        "    float turned = 1.0 - bend * falloff;\r\n" +
        "    return fold > 0.5 ? q * turned / zoom : q / (zoom * turned);\r\n" +
        "}\r\n" +
        "\r\n" +
        "// frame pixels the pixel at d spans along the radius, in that colour\r\n" +
        "float span(float2 d, float2 outward, float scale) {\r\n" +
        "    return length(shown(d + outward * 0.5, scale) - shown(d - outward * 0.5, scale));\r\n" +
        "}\r\n" +
        "\r\n" +
        "half4 main(float2 p) {\r\n" +
        "    float2 d = p - center;\r\n" +
        "    float away = length(d);\r\n" +
        "    float2 outward = away > 0.0 ? d / away : float2(0.0);\r\n" +
        "    float red = 1.0 - fringe;\r\n" +
        "    float blue = 1.0 + fringe;\r\n" +
        "\r\n" +
        "    float widest = max(span(d, outward, red), max(span(d, outward, 1.0), span(d, outward, blue)));\r\n" +
        "    if (widest <= 1.0) {\r\n" +
        "        half4 g = content.eval(center + shown(d, 1.0));\r\n" +
        "        if (fringe <= 0.0) {\r\n" +
        "            return half4(g.rgb, 1.0);\r\n" +
        "        }\r\n" +
        "        half3 fringed = half3(content.eval(center + shown(d, red)).r, g.g,\r\n" +
        "                              content.eval(center + shown(d, blue)).b);\r\n" +
        "        return half4(toned(fringed, g.rgb), 1.0);\r\n" +
        "    }\r\n" +
        "\r\n" +
        "    float taps = min(ceil(widest), float(MaxTaps));\r\n" +
        "    half3 sum = half3(0.0);\r\n" +
        "    half3 plain = half3(0.0);\r\n" +
        "    for (int i = 0; i < MaxTaps; i++) {\r\n" +
        "        if (float(i) < taps) {\r\n" +
        "            float2 q = d + outward * ((float(i) + 0.5) / taps - 0.5);\r\n" +
        "            half4 g = averaged.eval(center + shown(q, 1.0));\r\n" +
        "            plain += g.rgb;\r\n" +
        "            if (fringe > 0.0) {\r\n" +
        "                sum += half3(averaged.eval(center + shown(q, red)).r, g.g,\r\n" +
        "                             averaged.eval(center + shown(q, blue)).b);\r\n" +
        "            } else {\r\n" +
        "                sum += g.rgb;\r\n" +
        "            }\r\n" +
        "        }\r\n" +
        "    }\r\n" +
        "    return half4(toned(sum / half(taps), plain / half(taps)), 1.0);\r\n" +
        "}";

    /// <summary>
    /// The magnifier's lens shader, compiled once from <see cref="LensSksl"/>; null when it does not compile.
    /// </summary>
    private static readonly System.Lazy<SKRuntimeEffect?> LensEffect = new(() =>
    {
        // Compiled lazily on first use and cached for the process, including a failed result, so a
        // shader that does not compile is reported once.
        var effect = SKRuntimeEffect.CreateShader(LensSksl, out var errors);

        if (effect is null)
        {
            // The chrome still draws; the glass just stays flat.
            OblaRo.Log.Warning($"The magnifier's lens shader did not compile, so the lens stays flat: {errors}", OblaRo.Logging.LogAspect.Rendering);
        }

        return effect;
    });

    // The shade's opacity at each gradient stop, as a fraction of the full shadow: the stops squared, for a soft start.
    private static readonly float[] _spotlightRamp = [0f, 0.0625f, 0.25f, 0.5625f, 1f];

    // The share of the shadow the cross-beam spot lays over the whole frame; its corner cells add the rest.
    private const float CrossBeamShade = 0.2f;
    /// <summary>
    /// The same ramp in bytes: for example 0.0625 × 255 ≈ 15.9 rounds to 16, and 0.5625 × 255 ≈
    /// 143.4 rounds to 143. It must stay in step with `_spotlightRamp` and with `_spotlightStops`.
    /// </summary>
    private static readonly SKColor[] _coverageRamp =   // the ramp restated as white coverage, for masking the corner cells
    {
        SKColors.White.WithAlpha(0), SKColors.White.WithAlpha(16), SKColors.White.WithAlpha(64),
        SKColors.White.WithAlpha(143), SKColors.White.WithAlpha(255),
    };

    private static SKColor[] SpotlightRampColors(float shadowOpacity) => SpotlightRampColors(0f, shadowOpacity);

    private static SKColor[] SpotlightRampColors(float from, float to)
    {
        var colors = new SKColor[_spotlightRamp.Length];

        for (var i = 0; i < colors.Length; i++)
        {
            var alpha = from + (to - from) * _spotlightRamp[i];
            // Adding 0.5 rounds to the nearest byte instead of truncating. `from` and `to` are
            // expected in [0, 1], as all callers pass.
            colors[i] = SKColors.Black.WithAlpha((byte)(alpha * 255f + 0.5f));
        }

        return colors;
    }

    /// <summary>
    /// The box spotlight: black dimming the screen outside <paramref name="box"/>. The lit box itself is not
    /// drawn, so it keeps the picture the screen was already showing. The dimming ramps up across a band just
    /// outside the edge, the band sized from the box's smaller side with a minimum width, and the shade is drawn
    /// in device space so the ramp measures screen pixels.
    /// </summary>
    public static void DrawSpotlightBox(this SKCanvas canvas, SKRect box, float shadowOpacity)
    {
        shadowOpacity = System.Math.Clamp(shadowOpacity, 0f, 1f);
        if (shadowOpacity <= 0f)
        {
            return;
        }

        // Standardized keeps Left below Right and Top below Bottom even when the matrix flips an
        // axis, which the strip and corner rectangles below rely on.
        var r = canvas.TotalMatrix.MapRect(box).Standardized;

        using var _ = new SKAutoCanvasRestore(canvas, doSave: true);
        canvas.SetMatrix(SKMatrix.CreateIdentity());

        var dev = SKRect.Create(canvas.DeviceClipBounds.Left, canvas.DeviceClipBounds.Top,
                                canvas.DeviceClipBounds.Width, canvas.DeviceClipBounds.Height);
        // For example, a 200 × 100 box gives 50 × 0.3 = 15, raised to the 16-pixel minimum.
        var feather = System.Math.Max(((r.Width < r.Height ? r.Width : r.Height) / 2f) * 0.3f, 16f);

        DrawBoxShade(canvas, r, dev, feather, SpotlightRampColors(shadowOpacity));
    }

    private static void DrawBoxShade(SKCanvas canvas, SKRect r, SKRect dev, float feather, SKColor[] colors)
    {
        using var paint = new SKPaint();

        void Strip(SKRect rect, SKPoint from, SKPoint to)
        {
            // A box reaching or passing the clip's edge leaves an empty or inverted strip, which
            // is skipped.
            if (rect.Left >= rect.Right || rect.Top >= rect.Bottom) { return; }

            // Only the gradient's axis matters, so the other coordinate is 0. Clamp tiling holds
            // the last colour, the full shade, past the band's outer edge.
            using var shader = SKShader.CreateLinearGradient(from, to, colors, _spotlightStops, SKShaderTileMode.Clamp);
            paint.Shader = shader;
            canvas.DrawRect(rect, paint);
        }

        void Corner(SKRect rect, SKPoint corner)
        {
            if (rect.Left >= rect.Right || rect.Top >= rect.Bottom) { return; }

            // Corners use a radial gradient of radius `feather`, so the band curves around the
            // box's corners and matches the strips where they meet.
            using var shader = SKShader.CreateRadialGradient(corner, feather, colors, _spotlightStops, SKShaderTileMode.Clamp);
            paint.Shader = shader;
            canvas.DrawRect(rect, paint);
        }

        // The four strips, then the four corner wedges the strips leave bare, each filled with a radial
        // gradient centred on the box's own corner.
        Strip(new SKRect(dev.Left, r.Top, r.Left, r.Bottom), new SKPoint(r.Left, 0f), new SKPoint(r.Left - feather, 0f));
        Strip(new SKRect(r.Right, r.Top, dev.Right, r.Bottom), new SKPoint(r.Right, 0f), new SKPoint(r.Right + feather, 0f));
        Strip(new SKRect(r.Left, dev.Top, r.Right, r.Top), new SKPoint(0f, r.Top), new SKPoint(0f, r.Top - feather));
        Strip(new SKRect(r.Left, r.Bottom, r.Right, dev.Bottom), new SKPoint(0f, r.Bottom), new SKPoint(0f, r.Bottom + feather));
        Corner(new SKRect(dev.Left, dev.Top, r.Left, r.Top), new SKPoint(r.Left, r.Top));
        Corner(new SKRect(r.Right, dev.Top, dev.Right, r.Top), new SKPoint(r.Right, r.Top));
        Corner(new SKRect(dev.Left, r.Bottom, r.Left, dev.Bottom), new SKPoint(r.Left, r.Bottom));
        Corner(new SKRect(r.Right, r.Bottom, dev.Right, dev.Bottom), new SKPoint(r.Right, r.Bottom));
    }

    /// <summary>
    /// Draws the spotlight of the given shape around <paramref name="bounds"/> (canvas coordinates),
    /// dimming everything outside it.
    /// </summary>
    public static void DrawSpotlight(this SKCanvas canvas, SKRect bounds, SpotlightShape shape, float shadowOpacity)
    {
        switch (shape)
        {
            case SpotlightShape.Round:
                canvas.DrawSpotlightEllipse(bounds, shadowOpacity);
                break;
            case SpotlightShape.CrossBeam:
                canvas.DrawSpotlightCrossBeam(bounds, shadowOpacity);
                break;
            // Any shape other than the two handled above draws the box.
            default:
                canvas.DrawSpotlightBox(bounds, shadowOpacity);
                break;
        }
    }

    /// <summary>
    /// The cross-beam spotlight: the whole frame outside the box takes a light share of the shadow, and the
    /// four corner cells beyond both the box's row and its column darken to the full shadow, fading in from
    /// the box's edges, so the box's row and column stay lit as a cross.
    /// </summary>
    public static void DrawSpotlightCrossBeam(this SKCanvas canvas, SKRect box, float shadowOpacity)
    {
        shadowOpacity = System.Math.Clamp(shadowOpacity, 0f, 1f);
        if (shadowOpacity <= 0f)
        {
            return;
        }

        var r = canvas.TotalMatrix.MapRect(box).Standardized;

        using var _ = new SKAutoCanvasRestore(canvas, doSave: true);
        canvas.SetMatrix(SKMatrix.CreateIdentity());

        var dev = SKRect.Create(canvas.DeviceClipBounds.Left, canvas.DeviceClipBounds.Top,
                                canvas.DeviceClipBounds.Width, canvas.DeviceClipBounds.Height);
        var feather = System.Math.Max(System.Math.Min(r.Width, r.Height) / 2f * SpotlightFeather, SpotlightMinFeather);

        // The shared shade, shaped like a box spot's, at its share of the shadow.
        var shared = shadowOpacity * CrossBeamShade;
        DrawBoxShade(canvas, r, dev, feather, SpotlightRampColors(0f, shared));

        // What the corner cells add over the shared shade so that they end at the full shadow.
        var rest = (shadowOpacity - shared) / (1f - shared);

        using var paint = new SKPaint { IsAntialias = false };

        // One corner cell, in its own layer: filled at the rest opacity, then masked by the coverage ramp
        // along both axes, so it fades in from the box's row and column.
        void Cell(SKRect rect, float cx, float cy, float sx, float sy)
        {
            if (rect.Left >= rect.Right || rect.Top >= rect.Bottom) { return; }

            using var cellRestore = new SKAutoCanvasRestore(canvas, doSave: true);
            // Each cell gets its own layer, so the DstIn masks below cut only the cell's fill, not
            // the shared shade already on the canvas.
            canvas.SaveLayer(rect, null);
            canvas.ClipRect(rect, SKClipOperation.Intersect);

            paint.Shader = null;
            paint.BlendMode = SKBlendMode.SrcOver;
            paint.Color = SKColors.Black.WithAlpha((byte)(rest * 255f + 0.5f));
            canvas.DrawRect(rect, paint);

            // DstIn keeps the layer's pixels scaled by the gradient's alpha. The second mask
            // multiplies into the first, so a cell reaches the full `rest` only beyond the band on
            // both axes.
            paint.BlendMode = SKBlendMode.DstIn;
            paint.Color = SKColors.White;
            // `sx` and `sy` point away from the box, so each ramp starts at the box's edge and
            // rises outward.
            using (var fade = SKShader.CreateLinearGradient(new SKPoint(cx, 0f), new SKPoint(cx + sx * feather, 0f),
                _coverageRamp, _spotlightStops, SKShaderTileMode.Clamp))
            {
                paint.Shader = fade;
                canvas.DrawRect(rect, paint);
            }

            using (var fade = SKShader.CreateLinearGradient(new SKPoint(0f, cy), new SKPoint(0f, cy + sy * feather),
                _coverageRamp, _spotlightStops, SKShaderTileMode.Clamp))
            {
                paint.Shader = fade;
                canvas.DrawRect(rect, paint);
            }

            paint.Shader = null;
            paint.BlendMode = SKBlendMode.SrcOver;
        }

        Cell(new SKRect(dev.Left, dev.Top, r.Left, r.Top), r.Left, r.Top, -1f, -1f);
        Cell(new SKRect(r.Right, dev.Top, dev.Right, r.Top), r.Right, r.Top, 1f, -1f);
        Cell(new SKRect(dev.Left, r.Bottom, r.Left, dev.Bottom), r.Left, r.Bottom, -1f, 1f);
        Cell(new SKRect(r.Right, r.Bottom, dev.Right, dev.Bottom), r.Right, r.Bottom, 1f, 1f);
    }

    /// <summary>
    /// These stops are shared by the box strips, the corner gradients, the cross-beam masks and the
    /// ellipse, and their count must match the colour ramps.
    /// </summary>
    private static readonly float[] _spotlightStops = [0f, 0.25f, 0.5f, 0.75f, 1f];

    /// <summary>
    /// The ellipse spotlight: a radial gradient stretched to the ellipse inscribed in <paramref name="bounds"/>,
    /// drawn in device space, clear inside the ellipse and ramping to the full shadow across a band outside
    /// it, with the same alpha ramp as the box spot.
    /// </summary>
    public static void DrawSpotlightEllipse(this SKCanvas canvas, SKRect bounds, float shadowOpacity)
    {
        shadowOpacity = System.Math.Clamp(shadowOpacity, 0f, 1f);
        if (shadowOpacity <= 0f)
        {
            return;
        }

        var r = canvas.TotalMatrix.MapRect(bounds).Standardized;

        using var _ = new SKAutoCanvasRestore(canvas, doSave: true);
        canvas.SetMatrix(SKMatrix.CreateIdentity());

        // The 0.5 floor also keeps the feather division below from dividing by zero.
        var major = System.Math.Max(r.Width / 2f, 0.5f);    // keeps a degenerate spot's radii above zero
        var minor = System.Math.Max(r.Height / 2f, 0.5f);
        // The feather here is a fraction of the smaller radius, not pixels. For example, radii 100
        // and 50 give max(15, 16) / 50 = 0.32.
        var feather = System.Math.Max(System.Math.Min(major, minor) * SpotlightFeather, SpotlightMinFeather) / System.Math.Min(major, minor);

        // In the gradient's unit space the outer edge of the band lies at 1 and the ellipse itself at
        // 1 / (1 + feather); the ramp runs between the two.
        var shaded = 1f / (1f + feather);
        var range = 1f - shaded;
        var colors = SpotlightRampColors(shadowOpacity);

        var stops = new float[_spotlightStops.Length + 1];
        var ramp = new SKColor[stops.Length];
        // An extra transparent stop at 0 keeps the whole inside of the ellipse clear up to where
        // the ramp starts.
        stops[0] = 0f; ramp[0] = SKColors.Transparent;
        for (var i = 0; i < _spotlightStops.Length; i++) { stops[i + 1] = shaded + range * _spotlightStops[i]; ramp[i + 1] = colors[i]; }

        var center = new SKPoint(r.MidX, r.MidY);
        // The unit circle of the gradient is stretched to the ellipse grown by the feather on each
        // axis, so a single radial gradient of radius 1 draws the elliptical band.
        var unit = SKMatrix.CreateScale(major * (1f + feather), minor * (1f + feather), center.X, center.Y);
        using var shader = SKShader.CreateRadialGradient(center, 1f, ramp, stops, SKShaderTileMode.Clamp, unit);
        using var paint = new SKPaint { Shader = shader };
        canvas.DrawPaint(paint);
    }

    // The glints inside the glass: a brighter upper one and a fainter lower one.
    private static readonly SKColor[] _glintColors = [new(255, 255, 255, 24), new(255, 255, 255, 21), new(255, 255, 255, 4), new(255, 255, 255, 0)];
    private static readonly SKColor[] _lowerGlintColors = [new(255, 255, 255, 10), new(255, 255, 255, 8), new(255, 255, 255, 4), new(255, 255, 255, 0)];
    private static readonly float[] _glintStops = [0f, 0.15f, 0.75f, 1f];

    // The reflection along the rim: brightest in its middle, fading out at both ends.
    private static readonly float[] _rimGlintStops = [0f, 0.5f, 1f];
    private static readonly SKColor[] _rimGlintColors = [new(255, 255, 255, 0), new(255, 255, 255, 90), new(255, 255, 255, 0)];

    /// <summary>
    /// The lens's chrome, drawn over whatever backs the lens: an upper and a fainter lower glint inside the
    /// glass, a thin reflection along the upper part of the rim, a bright ring, and a dark ring just inside
    /// it for the rim's shadow.
    /// </summary>
    private static void DrawMagnifierGlassChrome(
        SKCanvas canvas, SKPoint center, float radius)
    {
        using (var lens = new SKPath())
        {
            lens.AddCircle(center.X, center.Y, radius);
            DrawGlassGlint(canvas, lens, center, radius, sign: 1, depth: radius * 0.8f, _glintColors);
            DrawGlassGlint(canvas, lens, center, radius, sign: -1, depth: radius * 0.66f, _lowerGlintColors);
        }

        // The reflection: a thin arc just inside the rim across its upper part, faded at both ends by a
        // horizontal gradient.
        using (var ring = new SKPath())
        using (var reflection = SKShader.CreateLinearGradient(
            new SKPoint(center.X - radius * 0.8f, center.Y), new SKPoint(center.X + radius * 0.8f, center.Y),
            _rimGlintColors, _rimGlintStops, SKShaderTileMode.Clamp))
        using (var paint = new SKPaint
        {
            IsAntialias = true,
            Style = SKPaintStyle.Stroke,
            StrokeWidth = 2f,
            Shader = reflection
        })
        {
            var inset = radius - 4f;
            ring.AddArc(new SKRect(center.X - inset, center.Y - inset, center.X + inset, center.Y + inset),
                startAngle: -150f, sweepAngle: 120f);
            canvas.DrawPath(ring, paint);
        }

        using (var ring = new SKPaint
        {
            IsAntialias = true,
            Style = SKPaintStyle.Stroke,
            StrokeWidth = 2f,
            Color = new SKColor(255, 255, 255, 210)
        })
        {
            canvas.DrawCircle(center, radius, ring);
        }

        // A dark ring just inside the rim: the rim's shadow on the glass, so the face doesn't look pasted flat.
        using (var shadow = new SKPaint
        {
            IsAntialias = true,
            Style = SKPaintStyle.Stroke,
            StrokeWidth = 4f,
            Color = new SKColor(0, 0, 0, 80)
        })
        {
            // Inset by half the ring's stroke width, so the dark ring's outer edge meets the rim
            // line.
            canvas.DrawCircle(center, radius - 2f, shadow);
        }
    }

    /// <summary>
    /// One glint at depth <paramref name="depth"/> on the lens's centre line, <paramref name="sign"/>
    /// naming the side of the rim it sits toward (+1 up).
    /// </summary>
    private static void DrawGlassGlint(
        SKCanvas canvas, SKPath lens, SKPoint center,
        float radius, int sign, float depth, SKColor[] colors)
    {
        // A soft disc the lens's size, shifted so that only a crescent of it falls inside the lens,
        // lit by a radial gradient centred toward that side.
        var disc = depth - radius;
        var cross = radius - disc;

        using var _ = new SKAutoCanvasRestore(canvas, doSave: true);
        canvas.ClipPath(lens, SKClipOperation.Intersect, antialias: true);

        using var shader = SKShader.CreateRadialGradient(
            new SKPoint(center.X, center.Y + sign * (depth * 0.5f - radius)), radius * 0.9f,
            colors, _glintStops, SKShaderTileMode.Clamp);
        using var blur = SKMaskFilter.CreateBlur(SKBlurStyle.Normal, radius * 0.05f);

        using var paint = new SKPaint { IsAntialias = true, Shader = shader, MaskFilter = blur };
        // Skia's y axis points down, so subtracting for sign +1 moves the disc upward.
        canvas.DrawCircle(center.X, center.Y - sign * cross, radius, paint);
    }
}
