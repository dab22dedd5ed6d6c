/*
 * Caches one media drawing per media record, keyed by the record's database id as a string. The
 * base cache gets a key extractor that reads the drawing's record set, so drawings and records map
 * to the same key. An empty record set has no key: Find and FindOrAdd then return null, and the
 * factory is never called.
 */
using OblaRo.Collections;
using OblaRo.Drawing;
using OblaRo.Models;

namespace OblaRo.Media;

/// <summary>
/// A thread-safe cache of media drawings keyed by their media record identity, so that
/// multiple placements of the same media item share a single session.
/// </summary>
public sealed class MediaDrawingCache : ReferenceHoldingCache<MediaDrawing>
{
	public MediaDrawingCache()
		: base((MediaDrawing drawing, out CacheKey key) => TryGetCacheKeyFromDrawing(drawing, out key))
	{
	}


	public MediaDrawing? Find(MediaRecordSet record)
	{
		if (TryGetCacheKeyFromRecord(record, out CacheKey key) && TryGet(key, out MediaDrawing? drawing) && drawing is not null)
		{
			return drawing;
		}
		return null;
	}

	public MediaDrawing? FindOrAdd(MediaRecordSet record, Func<MediaRecordSet, MediaDrawing> factory)
	{
		if (TryGetCacheKeyFromRecord(record, out CacheKey key))
		{
			// The factory receives the record, not the key.
			return GetOrAdd(key, _ => factory(record));
		}
		return null;
	}

	public MediaDrawing? FindAndRemove(MediaRecordSet record, ReferenceHoldingList<MediaDrawing> addToList)
	{
		// The key lookup, the hand-off to addToList and the removal all happen under one lock on
		// SyncLock.
		using (TimedLocker.Lock(SyncLock))
		{
			if (!TryGetCacheKeyFromRecord(record, out CacheKey key))
			{
				return null;
			}

			if (!TryGet(key, out MediaDrawing? drawing))
			{
				return null;
			}

			addToList.Add(drawing);
			Remove(drawing);

			return drawing;
		}
	}

	private static bool TryGetCacheKeyFromDrawing(MediaDrawing drawing, out CacheKey key)
	{
		return TryGetCacheKeyFromRecord(drawing.RecordSet, out key);
	}

	private static bool TryGetCacheKeyFromRecord(MediaRecordSet record, out CacheKey key)
	{
		if (record.IsEmpty)
		{
			key = default;
			return false;
		}
		// For example, a DatabaseId of 42 gives the key "42".
		key = new CacheKey(record.MediaRecord.DatabaseId.ToString());
		return true;
	}
}
