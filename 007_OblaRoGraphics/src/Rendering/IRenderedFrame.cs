using OblaRo.Graphics.Composition;

namespace OblaRo.Graphics.Rendering;

/// <summary>
/// A frame after rendering: its results, which the next frame starts from.
/// </summary>
public interface IRenderedFrame
{
    FrameRenderInfo RenderInfo { get; }

    FrameResult GetResults();

    /// <summary>Copies the cached layout and render state of visuals both frames hold.</summary>
    void CopyTo(ComposedFrame frame);
}
