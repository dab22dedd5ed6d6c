/*
 * Merges the prefetch hints of a set of providers into one list, keeping for each descriptor only
 * the highest-priority hint; on a tie, the earlier provider's hint wins.
 */
using System.Collections.Immutable;
using OblaRo.Models;
using OblaRo.Graphics.Media.Prefetch;

namespace OblaRo.Presentation.Media.Prefetch;

/// <summary>
/// Aggregates prefetch hints from multiple providers
/// </summary>
public sealed class CompositePrefetchHintProvider : IPrefetchHintProvider {
	private readonly ImmutableArray<IPrefetchHintProvider> _hintProviders;

	public CompositePrefetchHintProvider(IEnumerable<IPrefetchHintProvider> hintProviders) {
		// The providers are copied once here, so later changes to the passed sequence don't change
		// which providers are asked.
		_hintProviders = hintProviders.ToImmutableArray();
	}

	public List<PrefetchHint> GetHints(IMediaRecord record) {
		List<PrefetchHint> allHints = new List<PrefetchHint>();

		foreach (IPrefetchHintProvider provider in _hintProviders) {
			allHints.AddRange(provider.GetHints(record));
		}

		// Deduplicate by MediaDescriptor, keeping highest priority
		return allHints
			.GroupBy(x => x.Descriptor)
			.Select(g => g.OrderByDescending(x => x.Priority).First())
			.ToList();
	}
}
