using SkiaSharp;

namespace OblaRo.Graphics.Composition;

/// <summary>
/// Represents a Skia render context.
/// </summary>
/// <param name="Canvas">The canvas.</param>
/// <param name="Surface">The surface.</param>
public sealed record SkiaRenderContext (
    SKCanvas Canvas,
    SKSurface Surface);
