/*
 * Maps between an element's DIP space, a render target's pixel resolution and a visual's local
 * space. TryGetElementToTarget builds a uniform fit-and-center transform. The point mapper applies
 * it, adds the host's content viewport offset and then inverts the visual's surface transform from
 * the current frame's layout. The size mapper goes the other way, through the surface transform
 * and back down by the fit scale.
 */
using OblaRo.Graphics;
using OblaRo.Graphics.Composition;
using OblaRo.Spatial;

namespace OblaRo.Presentation.Composition;

public static class HostCoordinates
{
    public static bool TryGetElementToTarget(
        Size elementSize,
        SizeI targetResolution,
        out IScaleTranslateMatrix transform)
    {
        transform = ScaleTranslateMatrix.Identity;

        if (elementSize.IsEmpty
            || targetResolution.IsEmpty)
        {
            return false;
        }

        float hScale = elementSize.Width / targetResolution.Width;
        float vScale = elementSize.Height / targetResolution.Height;
        // contentScale is target pixels per element DIP, taken from the smaller ratio so the
        // target fits inside the element; e.g. element 800x600 and target 1920x1080 give ratios
        // 0.4167 and 0.5556, so contentScale = 2.4.
        float contentScale = 1 / Math.Min(hScale, vScale);

        // In that example 1080/2.4 = 450 of the 600 DIPs hold content, so the 75-DIP band above
        // becomes an offset of -180 target pixels. Equal ratios take the else branch with a zero
        // offset.
        Vector offset;
        // Align the corresponding presentation edge: horizontal center for a
        // wide element-to-target mapping, vertical center for a tall mapping.
        if (hScale < vScale)
        {
            // Align-pres vertical center
            offset = contentScale
                   * new
                     Vector(0,
                            -(elementSize.Height - targetResolution.Height / contentScale) / 2);
        }
        else
        {
            // Align-pres horizontal center
            offset = contentScale
                   * new
                     Vector(-(elementSize.Width - targetResolution.Width / contentScale) / 2,
                            0);
        }

        transform = new ScaleTranslateMatrix(new Vector(contentScale), offset);
        return true;
    }

    public static Vector GetTargetToSurfaceOffset(ICompositionHost host)
    {
        return host.ContentViewportOffset;
    }

    public static bool TryMapElementToLocal(
        this IPresentationHost host,
        Size elementSize,
        Point elementPoint,
        Id<Visual> visualId,
        out Point localPoint)
    {
        localPoint = default;
        // An unknown visual id returns false before the render target is read.
        LayoutResult surfaceLayout = host.State.Frame.GetLayout(visualId, out bool found);

        if (!found)
        {
            return false;
        }

        return TryMapElementToLocal(elementSize,
                                    host.RenderTarget.Resolution,
                                    GetTargetToSurfaceOffset(host),
                                    surfaceLayout.SurfaceTransform,
                                    elementPoint,
                                    out localPoint);
    }

    public static bool TryMapElementToLocal(
        Size elementSize,
        SizeI targetResolution,
        Vector targetToSurfaceOffset,
        Matrix surfaceTransform,
        Point elementPoint,
        out Point localPoint)
    {
        localPoint = default;

        if (!TryGetElementToTarget(elementSize, targetResolution, out var reverseTransform))
        {
            return false;
        }

        // Element DIPs become target pixels, the viewport offset moves them into surface space,
        // and the inverted surface transform yields the visual's local coordinates.
        var targeted = elementPoint.Transform(reverseTransform) + targetToSurfaceOffset;
        localPoint = targeted.Transform(surfaceTransform.Invert());
        return true;
    }

    public static bool TryMapLocalSizeToElement(
        this IPresentationHost host,
        Size elementSize,
        Size localSize,
        Id<Visual> visualId,
        out Size elementDipSize)
    {
        elementDipSize = default;

        // Here the fit transform is checked before the layout lookup; either failing returns
        // false.
        if (!TryGetElementToTarget(elementSize, host.RenderTarget.Resolution, out var reverseTransform))
        {
            return false;
        }

        LayoutResult surfaceLayout = host.State.Frame.GetLayout(visualId, out bool found);

        if (!found)
        {
            return false;
        }

        Matrix surfaceTransform = surfaceLayout.SurfaceTransform;

        // Subtracting two mapped corners cancels translation, so no viewport offset is needed, and
        // Math.Abs keeps sizes positive under mirroring; e.g. local 100x50 at a 2x surface scale
        // spans 200x100 pixels, about 83.3x41.7 DIPs at contentScale 2.4.
        var origin = new Point(0, 0).Transform(surfaceTransform);
        var opposite = new Point(localSize.Width, localSize.Height).Transform(surfaceTransform);
        float invElementScale = 1 / reverseTransform.Scale.X;
        elementDipSize = new Size(Math.Abs(opposite.X - origin.X) * invElementScale,
                                  Math.Abs(opposite.Y - origin.Y) * invElementScale);
        return true;
    }

    public static Visual? FindFirstMedia(this IPresentationHost host)
    {
        return host.State.Frame.Root.FindFirstVisual(v => v.IsMedia());
    }
}
