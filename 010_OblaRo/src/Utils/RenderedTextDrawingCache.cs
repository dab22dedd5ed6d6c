/*
 * Renders a text drawing into an image once and reuses it. A lookup takes the image out of the
 * dictionary, so each image has one holder at a time, and disposing the returned entry puts it
 * back for the next lookup of an equal drawing. Rendering borrows a surface from SKSurfaceCache
 * and snapshots it, so the surface goes back to its pool while the image stays here.
 */
using System.Collections.Concurrent;
using OblaRo.Drawing;
using OblaRo.Extensions;
using OblaRo.Spatial;
using SkiaSharp;

namespace OblaRo.Utils;

public static class RenderedTextDrawingCache
{
	private static readonly ConcurrentDictionary<TextDrawing, SKImage> _cachedDrawings = [];

	public static ICachedSKImage GetRenderedTextDrawing(TextDrawing drawing, Canvas canvas)
	{
		SKImage cachedImage;
		// The image is removed, not read, so two callers asking for the same drawing at once never
		// share it; the second renders its own copy.
		if (!_cachedDrawings.TryRemove(drawing, out cachedImage))
		{
			cachedImage = CreateRenderedTextDrawing(drawing, canvas);
		}

		return new SKImageCacheEntry(drawing, cachedImage);
	}

	private static SKImage CreateRenderedTextDrawing(TextDrawing drawing, Canvas canvas)
	{
		Matrix transform = Matrix.CreateScaleMatrix(drawing.Transforms.ToResolution.Scale, Spatial.Point.Origin);
		TextStyle transformedStyle = (TextStyle)drawing.Style.Transform(transform);

		using SKPaint paint = transformedStyle.ToSKPaint();
		using SKFont font = transformedStyle.ToSKFont();

		// And then we allow SkiaSharp to render it to one of their surfaces.
		var metrics = font.Metrics;
		// Row height spans ascent to descent plus line gap: an ascent of -10, a descent of 3 and a
		// leading of 1 give 14 pixels.
		int height = (metrics.Descent - metrics.Ascent + metrics.Leading).ToInt32();
		int width = canvas.CanvasContext.Resolution.Width;
		// Ascent is negative, so placing the baseline at its negation puts the tallest glyph tops
		// at row zero.
		float origin = -metrics.Ascent;

		using ICachedSKSurface surface = SKSurfaceCache.GetSKSurface(width, height);
		SKCanvas skCanvas = surface.Canvas;

		SKMatrix transformMatrix = transform.Invert().ToSKMatrix();
		skCanvas.SetMatrix(ref transformMatrix);

		// A pooled surface still holds the pixels of its last use.
		surface.Canvas.Clear();
		surface.Canvas.DrawText(drawing.Text, 0, origin, font, paint);

		return surface.Snapshot();
	}

	public class SKImageCacheEntry : DisposableObject, ICachedSKImage
	{
		public SKImageCacheEntry(TextDrawing drawing, SKImage image)
		{
			Drawing = drawing;
			Image = image;
		}

		public TextDrawing Drawing { get; }

		public SKImage Image { get; }

		protected override void Dispose(bool disposing)
		{
			base.Dispose(disposing);

			// If an image for an equal drawing was returned first, the cache keeps that one and
			// this image is disposed.
			if (!TryAddToCache(this))
			{
				Image.Dispose();
			}
		}
	}

	private static bool TryAddToCache(SKImageCacheEntry entry)
	{
		return _cachedDrawings.TryAdd(entry.Drawing, entry.Image);
	}
}
