using OblaRo.Graphics;
using OblaRo.Graphics.Composition;
using OblaRo.Graphics.Media;
using OblaRo.Graphics.Rendering;
using OblaRo.Spatial;

namespace OblaRo.Tests.Graphics;

/// <summary>
/// Composes scenes without media through the engine's runtime, as a host does before it renders.
/// </summary>
static class SceneFrames
{
    /// <summary>16:9 at 1080 lines: 1408x792 local units over 1920x1080 pixels.</summary>
    public static FrameRenderInfo Info { get; } = FrameRenderInfo.Create(1080, Aspect.Ratio16x9);

    public static Visual Root(params Visual[] children) => new()
    {
        Id = Id<Visual>.NextId(),
        Key = SemanticKey.CreateRoot(),
        Layout = Layout.Root.Instance,
        Children = [.. children],
    };

    public static Visual Node(Layout layout, Geometry? geometry = null, Style? style = null, params Visual[] children) => new()
    {
        Id = Id<Visual>.NextId(),
        Layout = layout,
        Geometry = geometry ?? Geometry.LayoutBounds.Instance,
        Style = style ?? new Style { Fill = new Brush.SolidColor(Colors.White) },
        Children = [.. children],
    };

    /// <summary>
    /// Lays out the tree, then records each drawable visual's hit geometry the way the renderer does.
    /// </summary>
    public static FrameResult Compose(Visual root)
    {
        var runtime = new CompositionRuntime(new OblaRo.Graphics.Composition.Composition { Root = root });
        var context = new NoMediaContext();
        var frame = runtime.PrepareFrame(Info, context, root);
        Render(root, frame, context);
        return frame.GetResults();
    }

    static void Render(Visual visual, IRenderFrame frame, IFrameBindingContext context)
    {
        var state = frame.GetRenderState(visual, context);
        if (state.CanRender)
            frame.SetRenderResult(visual.Id, new RenderResult { HitGeometry = state.HitGeometry, IsValid = true });
        foreach (var child in visual.Children)
            Render(child, frame, context);
    }

    /// <summary>Records the keys of the visuals a renderer would draw, marking each rendered as it does.</summary>
    public static void Record(Visual visual, IRenderFrame frame, IFrameBindingContext context, List<string> drawn)
    {
        var state = frame.GetRenderState(visual, context);
        if (!visual.IsVisible || !state.CanRender)
            return;
        drawn.Add(visual.Key.Value);
        frame.SetRenderResult(visual.Id, new RenderResult { HitGeometry = state.HitGeometry, IsValid = true });
        foreach (var child in visual.Children)
            Record(child, frame, context, drawn);
    }

    /// <summary>A frame context for scenes that bind no media.</summary>
    sealed class NoMediaContext : IFrameBindingContext
    {
        public IReadOnlyList<BindingResolution> ResolvedBindings { get; } = [];
        public FrameRenderInfo RenderInfo => Info;
        public IBindingSnapshot BindingSnapshot { get; } = new FrameBindingSnapshot();
        public IReadOnlyList<BindingResolution> ResolveBindings(IReadOnlyList<BindingRequest> requests) => [];
    }
}
