using System.Diagnostics.CodeAnalysis;
using OblaRo.Graphics.Rendering;
using OblaRo.Spatial;
using SkiaSharp;

namespace OblaRo.Graphics.Composition;

/// <summary>
/// SkiaFrameContext.
/// </summary>
public interface ISkiaFrameContext : IFrameContext {

	/// <summary>
	/// Begins the render pass.
	/// </summary>
	/// <param name="renderTarget">The render target.</param>
	/// <param name="resolution">The render resolution.</param>
	/// <param name="renderContext">The render context.</param>
	public bool TryBeginRender( IRenderTarget<ISkiaFrameContext> renderTarget, SizeI resolution, [NotNullWhen(true)] out SkiaRenderContext? renderContext  );

	/// <summary>
	/// Ends the render pass.
	/// </summary>
	/// <param name="renderTarget">The render target.</param>
	/// <param name="dirtyRects">The dirty regions.</param>
	/// <param name="presentable">Whether the result is presentable.</param>
	public void EndRender( IRenderTarget<ISkiaFrameContext> renderTarget, IEnumerable<ExtentI> dirtyRects, bool presentable = true );

	/// <summary>
	/// Returns a SKMatrix for the given visual.
	/// </summary>
	/// <param name="visualId">Identifier of the visual.</param>
	/// <param name="frame">The render frame.</param>
	public SKMatrix GetSkiaMatrix( Id<Visual> visualId, IRenderFrame frame );

	/// <summary>
	/// Returns a SkiaContent for the fill of the given visual.
	/// </summary>
	/// <param name="visual">The visual.</param>
	public SkiaContent GetSkiaFill( Visual visual );

	/// <summary>
	/// Take undrawn frames.
	/// </summary>
	public void TakeUndrawnFrames();

	/// <summary>
	/// Gets whether the content has faulted.
	/// </summary>
	public bool ContentFaulted { get; }

}
