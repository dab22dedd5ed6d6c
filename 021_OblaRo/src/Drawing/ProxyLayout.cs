/*
 * Layout that mirrors another transforms object. It takes its size from the source's LayoutSize
 * and its transform from ToParentOverride, or from the source's ToCanvas when there is no
 * override. It never blends between states.
 */
using OblaRo.Spatial;

namespace OblaRo.Drawing;

/// <summary>
///     A layout that proxies transforms from a source <see cref="ILayoutTransforms"/> object.
/// </summary>
public class ProxyLayout() : Layout<ProxyLayout>
{
    public ProxyLayout(ILayoutTransforms source) : this()
    {
        Source = source;
    }

    /// <summary>
    ///     Gets or sets the source transforms to proxy.
    /// </summary>
    public ILayoutTransforms? Source { get; set; }

    public IScaleTranslateMatrix? ToParentOverride { get; set; }

    public override ProxyLayout Interpolate(float percent, ProxyLayout final)
    {
        // Any percentage below 1 keeps this layout; only 1 or more switches to final.
        return percent < 1 ? this : final;
    }

    public override Layout Clone(bool deepCopy = false)
    {
        var result = CloneEmpty();
        CopyTo(result, deepCopy);
        return result;
    }

    public override void CopyTo(Layout destination, bool deepCopy = false)
    {
        // Only Source is copied. ToParentOverride is not, so a clone uses the source's ToCanvas.
        if (destination is ProxyLayout proxy)
        {
            proxy.Source = Source;
        }
    }

    public override LayoutTransformChanges UpdateTransforms(ILayoutTransforms? parentTransforms, LayoutTransforms result)
    {
        var source = Source;
        if (source == null)
        {
            // Without a source, result is left untouched and no change is reported.
            return LayoutTransformChanges.None;
        }

        Size size = source.LayoutSize;
        var transform = ToParentOverride ?? source.ToCanvas;
        return result.Update(size, transform);
    }

    public override Layout CloneEmpty()
    {
        var source = Source;
        if (source == null)
        {
            return new ProxyLayout();
        }

        return new ProxyLayout(source);
    }
}
