namespace OblaRo.Graphics.Rendering;

using OblaRo.Graphics.Composition;
using OblaRo.Spatial;
using SkiaSharp;
using System.Collections.Generic;

/// <summary>
/// Provides the interface for a Skia implementation of an
/// <see cref="OblaRo.Graphics.Rendering.IRenderTarget{T}"/> over an
/// <see cref="OblaRo.Graphics.Composition.ISkiaFrameContext"/>.
/// </summary>
/// <seealso cref="OblaRo.Graphics.Rendering.IRenderTarget{ISkiaFrameContext}" />
/// <seealso cref="System.IDisposable" />
public interface ISkiaRenderTarget :
	IRenderTarget<ISkiaFrameContext>
{
	/// <summary>
	/// Invoked to signal a render is starting.
	/// </summary>
	bool BeginRender(SizeI dimensions);

	/// <summary>
	/// Invoked to signal a render has completed.
	/// </summary>
	/// <param name="dirty">The union of all dirty sub-regions.</param>
	/// <param name="presentable">Indicates if the surface is to be presented.</param>
	void EndRender(IEnumerable<ExtentI> dirty, bool presentable = true);

	/// <summary>
	/// Gets the canvas to use for rendering.
	/// </summary>
	/// <exception cref="OblaRo.Graphics.Presentation.InvalidRenderStateException">
	/// Thrown when the render target is accessed outside of a valid render state.
	/// </exception>
	SKCanvas Canvas
	{
		// Declared non-nullable, so outside a valid render state the getter throws instead of
		// returning null; callers need no null check but must not read it outside that state.
		get;
	}

	/// <summary>
	/// Gets the skia surface.
	/// </summary>
	/// <exception cref="OblaRo.Graphics.Presentation.InvalidRenderStateException">
	/// Thrown when the render target is accessed outside of a valid render state.
	/// </exception>
	SKSurface? Surface
	{
		// Unlike Canvas, this is declared nullable, so callers must handle null even when the
		// getter does not throw.
		get;
	}

	/// <summary>
	/// Gets a value indicating whether this render target produces capture output
	/// (screenshot, video, NDI) rather than display output. When true, surface
	/// caching is bypassed to ensure fresh rendering each frame.
	/// </summary>
	bool IsCapture => false;
}
