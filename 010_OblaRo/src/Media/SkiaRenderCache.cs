using OblaRo.Extensions;
using OblaRo.Spatial;
using SkiaSharp;

namespace OblaRo.Media;

/// <summary>
/// PDF rendering cache for browser / Skia backends.
/// </summary>
public class SkiaRenderCache: ObservableObject
{
  #region Fields

  private readonly List<SkiaRenderCacheEntry> _cache = [];

  private readonly List<Extent> _dirtyRects = [];

  #endregion

  /// <summary>
  /// Copies the content of this <see cref="SkiaRenderCache"/> instance to another <see cref="SkiaRenderCache"/>.
  /// </summary>
  /// <param name="other">
  /// The other <see cref= "SkiaRenderCache" /> instance to receive the content.
  /// </param>
  public void CopyTo(SkiaRenderCache other)
  {
    // Locks are always taken this cache first, then the other; two caches copying into each other
    // at once can deadlock.
    using (this.Lock())
    using (other.Lock())
    {
      // Clear disposes the target's images before it receives entries holding copies of this
      // cache's images.
      other.Clear();

      foreach (var entry in _cache)
        other._cache.Add(entry.Clone());
    }
  }

  public bool IsEmpty
  {
    get
    {
      using (this.Lock())
        return _cache.Count == 0;
    }
  }

  public void AddImage(SKImage image, Extent normalizedBounds, SizeI mediaResolution, float rotation)
  {
    using (this.Lock())
      _cache.Add(new SkiaRenderCacheEntry(image, normalizedBounds, mediaResolution, rotation));
  }

  public void AddDirtyRect(Extent dirty)
  {
    using (this.Lock())
      _dirtyRects.Add(dirty);
  }

  public bool TryGetImage(Extent normalizedBounds, SizeI mediaResolution, float rotation, out SKImage image)
  {
    using (this.Lock())
    {
      // Matches is called without matchLargerEntries, so a lookup only succeeds within one pixel
      // of the requested resolution.
      var match = _cache.FirstOrDefault(c => c.Matches(normalizedBounds, mediaResolution, rotation));

      image = match?.Image;

      return match != null;
    }
  }

  public bool TryGetDirtyRect(out Extent dirty)
  {
    // The count is read outside the lock, so a rect added concurrently may be missed until the
    // next call.
    if (_dirtyRects.Count == 0)
    {
      dirty = default;
      return false;
    }

    using (this.Lock())
    {
      // Every pending dirty rect is merged into one bounding extent; the list is left intact until
      // ClearDirtyRect or Clear.
      dirty = Extent.GetBounds(_dirtyRects);

      return !dirty.IsEmpty;
    }
  }

  public void Clear()
  {
    using (this.Lock())
    {
      // SkiaSharp images are native-backed resources: forgetting them here
      // strands the native memory, and a long session rasterizes new ones
      // whenever the viewport widens or changes aspect.
      foreach (var entry in _cache)
        entry.Image.Dispose();

      _cache.Clear();

      _dirtyRects.Clear();
    }
  }

  public void ClearDirtyRect()
  {
    using (this.Lock())
      _dirtyRects.Clear();
  }

  private class SkiaRenderCacheEntry(SKImage image, Extent normalizedBounds, SizeI mediaResolution, float rotation)
  {
    public SkiaRenderCacheEntry Clone()
    {
      return new SkiaRenderCacheEntry(CopyImage(Image), NormalizedBounds, MediaResolution, Rotation);
    }

    private static SKImage CopyImage(SKImage source)
    {
      using var bitmap = new SKBitmap(source.Info);
      using var pixmap = bitmap.PeekPixels();
      source.ReadPixels(pixmap, 0, 0);
      return SKImage.FromBitmap(bitmap);
    }

    public bool Matches(Extent normalizedBounds, SizeI mediaResolution, float rotation, bool matchLargerEntries = false)
    {
      // A backend renders a crop against both the requested resolution and
      // the document's own, and one side's crop can land within a whole pixel
      // of the other's bounds while their resolutions differ by well over one.
      // Keying on bounds alone then serves the image that drifted into range,
      // scaled up from the wrong resolution - which surfaces at the extremes of
      // a zoom range, where an unbounded scale factor meets a saturating clamp.
      var resolutionEquivalent = MediaResolution.IsEquivalent(mediaResolution, Tolerance.Offset(1f));

      // An existing larger entry of the same aspect can stand in for an
      // equal-or-smaller request.
      var canStandIn = MediaResolution.IsLargerThanOrEqual(mediaResolution);

      var equivalentAspect = MediaResolution.Aspect.IsEquivalent(mediaResolution.Aspect, Tolerance.Offset(0.1f));

      var rotationMatches = Rotation.IsEquivalent(rotation, Tolerance.Offset(0.1f));
      var boundsMatch = normalizedBounds.IsEquivalent(NormalizedBounds);

      if (!rotationMatches || !boundsMatch)
        return false;

      // Besides the one-pixel resolution tolerance, a larger entry qualifies only when the caller
      // asks for it and its aspect matches.
      if (!resolutionEquivalent && !(matchLargerEntries && canStandIn && equivalentAspect))
        return false;

      return true;
    }

    public SKImage Image { get; } = image;

    public Extent NormalizedBounds { get; } = normalizedBounds;

    public SizeI MediaResolution { get; } = mediaResolution;

    public float Rotation { get; } = rotation;
  }
}
