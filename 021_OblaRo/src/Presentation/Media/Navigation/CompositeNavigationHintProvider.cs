using OblaRo.Graphics.Composition;
using OblaRo.Models;

namespace OblaRo.Presentation.Media.Navigation;

/// <summary>
/// Tries each provider in order, returning the first non-empty result.
/// </summary>
public sealed class CompositeNavigationHintProvider(params INavigationHintProvider[] providers) : INavigationHintProvider {
	/// <summary>
	/// The first non-empty list wins, along with that provider's activeIndex. If every provider is
	/// empty, activeIndex is -1 and Empty is returned.
	/// </summary>
	public NavigationHintList GetHints(IMediaRecord record, out int activeIndex) {
		foreach (INavigationHintProvider provider in providers) {
			NavigationHintList hints = provider.GetHints(record, out activeIndex);
			if (!hints.IsEmpty) {
				return hints;
			}
		}
		activeIndex = -1;
		return NavigationHintList.Empty;
	}
}
