using OblaRo.Media;
using SkiaSharp;

namespace OblaRo.Graphics.Rendering;

/// <summary>
/// A bounded least-recently-used cache of decoded Skia images keyed by raster.
/// Evicted images are retired through <see cref="RetiredResources"/> so they outlive any batch still
/// queued against them; images still cached when the cache is disposed are disposed with it.
/// </summary>
public sealed class SkiaImageCache : Disposable
{
    readonly int _capacity;
    readonly RetiredResources _retired;

    readonly LinkedList<Entry> _lru = new();
    readonly Dictionary<Raster, LinkedListNode<Entry>> _map = new();

    public SkiaImageCache(RetiredResources retired, int capacity = 16)
    {
        _retired = retired;
        // The capacity is clamped to at least 1, so a zero or negative value still caches the most
        // recent image.
        _capacity = Math.Max(1, capacity);
    }

    public SKImage? GetOrAdd(Raster raster, Func<SKImage?> decode)
    {
        // On a hit the node moves to the tail, so the list runs from least to most recently used.
        if (_map.TryGetValue(raster, out var node))
        {
            _lru.Remove(node);
            _lru.AddLast(node);

            return node.Value.Image;
        }

        // A failed decode returns null and is not cached, so a later call tries to decode again.
        var image = decode();
        if (image is null)
        {
            return null;
        }

        _map[raster] = _lru.AddLast(new Entry(raster, image));

        // The new entry is added before the check, so eviction removes only the oldest one, never
        // the image just returned.
        if (_map.Count > _capacity)
        {
            Evict();
        }

        return image;
    }

    void Evict()
    {
        var node = _lru.First;
        if (node is null)
        {
            return;
        }

        _lru.RemoveFirst();
        _map.Remove(node.Value.Key);

        // Retired, not disposed: a batch still queued on the render target may reference the image.
        _retired.Retire(node.Value.Image);
    }

    protected override void Dispose(bool disposing)
    {
        base.Dispose(disposing);

        if (!disposing)
        {
            return;
        }

        // Images still in the cache are disposed directly, unlike evicted ones, which go through
        // the retired list.
        foreach (var entry in _lru)
        {
            entry.Image.Dispose();
        }

        _lru.Clear();
        _map.Clear();
    }

    readonly record struct Entry(Raster Key, SKImage Image);
}
