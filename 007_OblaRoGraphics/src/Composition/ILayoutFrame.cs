using OblaRo.Graphics.Rendering;

namespace OblaRo.Graphics.Composition;

/// <summary>
/// What layout reads and writes on a frame.
/// </summary>
public interface ILayoutFrame
{
    Visual Root { get; }

    FrameRenderInfo RenderInfo { get; }

    LayoutState GetLayoutState(Visual visual, IFrameBindingContext context);

    LayoutResult GetLayoutResult(Id<Visual> visualId);

    void SetLayoutResult(Id<Visual> visualId, LayoutResult layoutResult);
}
