/*
 * Pools SkiaSharp surfaces keyed by image info. A lookup removes a pooled surface so the caller
 * has exclusive use, or creates one when none is idle. Disposing the returned entry puts the
 * surface back. At most one idle surface is kept per key, and any surplus is disposed.
 */
using System.Collections.Concurrent;
using SkiaSharp;

namespace OblaRo.Utils;

public static class SKSurfaceCache
{
	private static readonly ConcurrentDictionary<SKImageInfo, SKSurface> _cachedSurfaces = [];

	public static ICachedSKSurface GetSKSurface(SKImageInfo info)
	{
		SKSurface cachedSurface;
		// Removing rather than reading gives concurrent callers distinct surfaces.
		if (!_cachedSurfaces.TryRemove(info, out cachedSurface))
		{
			cachedSurface = CreateSurface(info);
		}

		return new SKSurfaceCacheEntry(info, cachedSurface);
	}

	public static ICachedSKSurface GetSKSurface(int width, int height)
	{
		var info = new SKImageInfo(width, height);
		return GetSKSurface(info);
	}

	private static SKSurface CreateSurface(SKImageInfo info)
	{
		return SKSurface.Create(info);
	}

	public class SKSurfaceCacheEntry : DisposableObject, ICachedSKSurface
	{
		public SKSurfaceCacheEntry(SKImageInfo info, SKSurface surface)
		{
			Info = info;
			Surface = surface;
		}

		public SKSurface Surface { get; }

		public SKCanvas Canvas => Surface.Canvas;

		public SKImageInfo Info { get; }

		public SKImage Snapshot() => Surface.Snapshot();

		protected override void Dispose(bool disposing)
		{
			base.Dispose(disposing);

			// Another entry with the same info may have returned its surface first.
			if (!TryAddToCache(this))
			{
				Surface.Dispose();
			}
		}
	}

	private static bool TryAddToCache(SKSurfaceCacheEntry entry)
	{
		return _cachedSurfaces.TryAdd(entry.Info, entry.Surface);
	}
}
