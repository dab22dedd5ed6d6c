/*
 * Ties each cached item's reference count to its cache membership: items gain a reference when
 * added and lose one only after the base removal handling has run.
 */
namespace OblaRo.Collections;

public class ReferenceHoldingCache<TItem> : Cache<TItem> where TItem : IReferenceCounter {
	public ReferenceHoldingCache(TryGetCacheKeyDelegate<TItem> tryGetCacheKey) : base(tryGetCacheKey) { }

	protected override void OnItemsAdded(IReadOnlyList<TItem> added) {
		foreach (var item in added) { item.AddReference(); }
		base.OnItemsAdded(added);
	}

	protected override void OnItemsRemoved(IReadOnlyList<TItem> removed) {
		base.OnItemsRemoved(removed);
		foreach (var item in removed) { item.RemoveReference(); }
	}
}
