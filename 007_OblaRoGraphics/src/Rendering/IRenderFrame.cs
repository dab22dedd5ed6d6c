using OblaRo.Graphics.Composition;
using OblaRo.Graphics.Interaction;
using OblaRo.Spatial;

namespace OblaRo.Graphics.Rendering;

/// <summary>
/// A laid-out frame as a renderer draws it.
/// </summary>
public interface IRenderFrame : IRenderedFrame
{
    Visual Root { get; }

    /// <summary>The part of the output drawn, normalized.</summary>
    Viewport Viewport { get; set; }

    PointerEffect Effect { get; set; }

    /// <summary>Set when drawing failed or content could not be drawn.</summary>
    bool RenderFaulted { get; set; }

    Visual? FindVisual(Id<Visual> visualId);

    /// <summary>The pixel bounds of everything visible that draws.</summary>
    ExtentI GetContentBounds();

    LayoutResult GetLayoutResult(Id<Visual> visualId);

    RenderState GetRenderState(Visual visual, IFrameBindingContext context);

    RenderResult GetRenderResult(Id<Visual> visualId);

    void SetRenderResult(Id<Visual> visualId, RenderResult renderResult);
}
