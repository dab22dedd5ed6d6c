using OblaRo.Graphics;
using OblaRo.Graphics.Rendering;

namespace OblaRo.Media;

/// <summary>
/// One viewport a model scene renders into: a visual drawn on a render target. Each keeps its own
/// framebuffers and cached frame.
/// </summary>
public readonly record struct ModelViewportKey(ISkiaRenderTarget Owner, Id<Visual> VisualId);
