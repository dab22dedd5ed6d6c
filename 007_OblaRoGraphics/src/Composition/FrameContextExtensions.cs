/*
 * Resolves a visual's content through the frame's per-kind resolutions. Visuals whose geometry is
 * a Content placeholder get their geometry or bounds from a resolved source, adjusted when the
 * visual's rotation counts as tipped. All other visuals use their own geometry directly. Each
 * typed lookup funnels into TryResolveContent, which type-checks the resolution's content.
 */
using System.Diagnostics.CodeAnalysis;
using OblaRo.Graphics.Media;
using OblaRo.Spatial;

namespace OblaRo.Graphics.Composition;

/// <summary>
/// Convenience methods for content access on <see cref="IFrameContext"/>.
/// </summary>
public static class FrameContextExtensions
{
	/// <summary>
	/// Non-Content geometry is returned unchanged with true; on false, geometry still holds the
	/// visual's Content placeholder.
	/// </summary>
	public static bool TryResolveGeometry(this IFrameContextBase ctx, Visual visual, out Geometry geometry)
	{
		geometry = visual.Geometry;
		if (geometry is Geometry.Content)
		{
			if (!ctx.TryResolveGeometry(visual.Id, out var source))
				return false;

			var g = source.Geometry;
			if (g is null)
				return false;

			// Only rectangle geometry is rewritten for a tipped rotation; other geometry kinds
			// from the source pass through unchanged.
			if (g is Geometry.Rectangle r && ContentRotation.IsTipped(ContentRotation.GetRotation(visual)))
				g = new Geometry.Rectangle(ContentRotation.TipBounds(r.Bounds));

			geometry = g;
		}
		return true;
	}

	public static bool TryResolveBounds(this IFrameContextBase ctx, Visual visual, out Extent bounds)
	{
		// On false, bounds still holds the placeholder geometry's own bounds.
		bounds = visual.Geometry.Bounds;
		if (visual.Geometry is Geometry.Content)
		{
			if (!ctx.TryResolveBounds(visual.Id, out var source))
				return false;

			// Unlike TryResolveGeometry, the tipped adjustment applies to the source bounds
			// regardless of shape.
			bounds = ContentRotation.IsTipped(ContentRotation.GetRotation(visual))
				? ContentRotation.TipBounds(source.Bounds)
				: source.Bounds;
		}
		return true;
	}

	public static bool TryResolveImage(this IFrameContextBase ctx, Id<Visual> visualId, [NotNullWhen(true)] out IImageSource? source)
		=> ctx.TryResolveContent(visualId, ResourceKind.Fill, out source);

	public static bool TryResolvePlayer(this IFrameContextBase ctx, Id<Visual> visualId, [NotNullWhen(true)] out IPlaybackSource? source)
		=> ctx.TryResolveContent(visualId, ResourceKind.Player, out source);

	public static bool TryResolveBounds(this IFrameContextBase ctx, Id<Visual> visualId, [NotNullWhen(true)] out IBoundsSource? source)
		=> ctx.TryResolveContent(visualId, ResourceKind.Bounds, out source);

	public static bool TryResolveGeometry(this IFrameContextBase ctx, Id<Visual> visualId, [NotNullWhen(true)] out IGeometrySource? source)
		=> ctx.TryResolveContent(visualId, ResourceKind.Geometry, out source);

	public static bool TryResolveContent<TContentSource>(this IFrameContextBase ctx, Id<Visual> visualId, ResourceKind kind, [NotNullWhen(true)] out TContentSource? source)
		where TContentSource : class, IContentSource
	{
		// A missing resolution, missing content, or content of another type all yield null and
		// therefore false.
		source = ctx.FindResolution(visualId, kind)?.Content as TContentSource;
		return source is not null;
	}
}
