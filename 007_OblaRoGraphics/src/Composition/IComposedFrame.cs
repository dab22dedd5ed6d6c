using OblaRo.Graphics.Media;

namespace OblaRo.Graphics.Composition;

/// <summary>
/// A frame as composition prepares it: its binding requests and cached layout.
/// </summary>
public interface IComposedFrame
{
    Visual Root { get; }

    IReadOnlyList<BindingRequest> GetLayoutBindings();

    IReadOnlyList<BindingRequest> GetRenderBindings();

    bool HasProvisionalLayouts();
}
