using OblaRo.Extensions;
using OblaRo.Graphics.Composition;
using OblaRo.Graphics.Media;
using OblaRo.Models;

namespace OblaRo.Presentation.Media.Navigation;

/// <summary>
/// Default provider for single items: the item itself, active at once. Lets the filmstrip
/// show synchronously rather than deferring to the async carousel-upgrade pass.
/// </summary>
public sealed class SingleItemNavigationHintProvider : INavigationHintProvider {
	public NavigationHintList GetHints(IMediaRecord record, out int activeIndex) {
		activeIndex = -1;
		// Only child records whose L2 media has a file get a strip. Anything else, or a null
		// descriptor, yields Empty so later providers can answer.
		if (record is not IChildMediaRecord child || child.FindL2Media() is not IL2MediaWithFile) {
			return NavigationHintList.Empty;
		}
		MediaDescriptor? descriptor = child.ToDescriptor();
		if (descriptor is null) {
			return NavigationHintList.Empty;
		}
		// The lone hint is always the active one.
		activeIndex = 0;
		return new NavigationHintList([new NavigationHint(descriptor, record.ToDisplayInfo())]);
	}
}
