using OblaRo.Graphics.Rendering;

namespace OblaRo.Graphics.Composition;

/// <summary>
/// Convenience methods for accessing layout and render results within a <see cref="FrameResult"/>.
/// </summary>
public static class FrameResultExtensions
{
	/// <summary>
	/// Get the layout result for a visual, or <see cref="LayoutResult.Default"/> if not found.
	/// </summary>
	/// <param name="frame">The frame result to query.</param>
	/// <param name="visualId">The visual identity.</param>
	public static LayoutResult GetLayout(this FrameResult frame, Id<Visual> visualId)
		=> frame.GetLayout(visualId, out _);

	/// <summary>
	/// Get the render result for a visual, or <see cref="RenderResult.Default"/> if not found.
	/// </summary>
	/// <param name="frame">The frame result to query.</param>
	/// <param name="visualId">The visual identity.</param>
	public static RenderResult GetRender(this FrameResult frame, Id<Visual> visualId)
		=> frame.GetRender(visualId, out _);

	/// <summary>
	/// Get the layout result with output flag.
	/// </summary>
	/// <param name="frame">The frame result to query.</param>
	/// <param name="visualId">The visual identity.</param>
	/// <param name="isValid">True if the visual has a valid layout.</param>
	public static LayoutResult GetLayout(this FrameResult frame, Id<Visual> visualId, out bool isValid)
	{
		// A missing entry gives the default result with isValid false. A stored entry reports its
		// own IsValid, so a result found here can still be invalid.
		if (!frame.LayoutResults.TryGetValue(visualId, out var result))
		{
			isValid = false;
			return LayoutResult.Default;
		}
		isValid = result.IsValid;
		return result;
	}

	/// <summary>
	/// Get the render result with output flag.
	/// </summary>
	/// <param name="frame">The frame result to query.</param>
	/// <param name="visualId">The visual identity.</param>
	/// <param name="isValid">True if the visual has a valid render result.</param>
	public static RenderResult GetRender(this FrameResult frame, Id<Visual> visualId, out bool isValid)
	{
		// Same rule as layout: missing means the default result and false, otherwise the stored
		// result's own IsValid.
		if (!frame.RenderResults.TryGetValue(visualId, out var result))
		{
			isValid = false;
			return RenderResult.Default;
		}
		isValid = result.IsValid;
		return result;
	}
}
