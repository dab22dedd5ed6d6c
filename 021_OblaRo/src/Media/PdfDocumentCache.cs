/*
 * Caches opened PDF documents, keyed by path, and holds at most one at a time. Stored documents
 * and lookup paths map to keys through the same rule, so a document added by FindOrAdd is found
 * again by its path.
 */
using OblaRo.Collections;

namespace OblaRo.Media;

public sealed class PdfDocumentCache : ReferenceHoldingCache<IImageablePdfDocument>
{
    public PdfDocumentCache() : base(TryGetCacheKeyFromDocument)
    {
        MaxCount = 1;
    }

    public IImageablePdfDocument? FindOrAdd(string path, Func<string, IImageablePdfDocument?> factory)
    {
        if (TryGetCacheKeyFromPath(path, out var key))
        {
            return base.GetOrAdd(key, _ => factory(path));
        }
        return null;
    }

    static bool TryGetCacheKeyFromDocument(IImageablePdfDocument document, out CacheKey key)
    {
        return TryGetCacheKeyFromPath(document.Path, out key);
    }

    static bool TryGetCacheKeyFromPath(string? path, out CacheKey key)
    {
        if (string.IsNullOrEmpty(path))
        {
            key = default;
            return false;
        }
        key = new(path);
        return true;
    }
}
