using System.Collections.Immutable;
using OblaRo.Extensions;
using OblaRo.Graphics.Composition;
using OblaRo.Graphics.Media;
using OblaRo.Models;

namespace OblaRo.Presentation.Media.Navigation;

/// <summary>
/// Siblings of a multi-file page — or the parent's page images of a non-paged child
/// record, active at its own page.
/// </summary>
public sealed class DocumentNavigationHintProvider : INavigationHintProvider {
	public NavigationHintList GetHints(IMediaRecord record, out int activeIndex) {
		// Stays -1 if no sibling matches the page's DatabaseId.
		activeIndex = -1;
		(Page? page, IChildMediaRecord? active) = record switch {
			Page pg        => (pg, (IChildMediaRecord)pg),
			Treatment item => (item.Parent, item),
			_              => (null, null)
		};
		Document? parent = page?.Parent;
		if (parent is null || !parent.HasLoadedChildren) {
			return NavigationHintList.Empty;
		}

		// Hoisted: a multi-file `Page` records only its own file's sub-page range,
		// so the document's descriptor can't be read off each sibling.
		var baseDescriptor = page.IsMultiPageFile ? page.ToDescriptor() as MediaDescriptor.Image : null;

		// Null siblings are skipped, so activeIndex counts added hints rather than raw slot
		// positions.
		ImmutableArray<NavigationHint>.Builder builder = ImmutableArray.CreateBuilder<NavigationHint>(parent.ChildCount);
		foreach (Page? sibling in parent.Children.ReadOnly) {
			if (sibling is null) {
				continue;
			}
			// In the active slot the passed record, such as a Treatment, stands in for its page
			// for both descriptor and display info.
			bool isActive = sibling.DatabaseId.Equals(page!.DatabaseId);
			IChildMediaRecord current = isActive ? active! : sibling;
			MediaDescriptor descriptor = baseDescriptor is null
				? current.ToDescriptor()
				: (MediaDescriptor)(baseDescriptor with { PageNumber = sibling.GetPageNumberInFile() });
			if (isActive) {
				activeIndex = builder.Count;
			}
			builder.Add(new NavigationHint(descriptor, current.ToDisplayInfo()));
		}
		return new NavigationHintList(builder.ToImmutable());
	}
}
