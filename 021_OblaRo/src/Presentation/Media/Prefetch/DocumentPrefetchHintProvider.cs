using OblaRo.Models;
using OblaRo.Collections;
using OblaRo.Extensions;
using OblaRo.Graphics.Media;
using OblaRo.Graphics.Media.Prefetch;

namespace OblaRo.Presentation.Media.Prefetch;

/// <summary>
/// Provides prefetch hints for multi-page document navigation
/// </summary>
public sealed class DocumentPrefetchHintProvider : IPrefetchHintProvider {
	private readonly int _pagesAhead;
	private readonly int _pagesBehind;

	public DocumentPrefetchHintProvider(int pagesAhead = 10, int pagesBehind = 1) {
		_pagesAhead = pagesAhead;
		_pagesBehind = pagesBehind;
	}

	public List<PrefetchHint> GetHints(IMediaRecord record) {
		List<PrefetchHint> hints = [];

		switch (record) {
			case Page page:
				AddHints(page, hints);
				break;

			// A document hints around its first child, and only once its children are loaded. An
			// unloaded document or empty child list gives no hints.
			case Document document when document.HasLoadedChildren:
				Page? firstPage = document.Children.FirstOrDefault();
				if (firstPage is not null) {
					AddHints(firstPage, hints);
				}
				break;
		}

		return hints;
	}

	private void AddHints(Page page, List<PrefetchHint> hints) {
		int totalPages = page.Parent.ChildCount;
		var siblings = page.Parent.Children.ReadOnly;
		// Uses the page's position among its loaded siblings, falling back to the one-based page
		// number in the file converted to a zero-based index when the page is not found.
		int currentIndex = page.GetPageNumberInFile() - 1;
		for (int j = 0; j < siblings.Count; j++) {
			if (ReferenceEquals(siblings[j], page)) {
				currentIndex = j;
				break;
			}
		}

		// Calculate range
		int startIndex = Math.Max(0, currentIndex - _pagesBehind);
		// The window is clamped to the sibling range. For example, index 2 with 1 behind and 10
		// ahead over 8 pages gives indexes 1 through 7.
		int endIndex = Math.Min(totalPages - 1, currentIndex + _pagesAhead);

		// Add hints for nearby pages
		for (int i = startIndex; i <= endIndex; i++) {
			// Skip current page
			if (i == currentIndex) continue;

			// The loaded list may be shorter than ChildCount or hold null slots; those pages get
			// no hint.
			if (siblings.Count > i) {
				Page? sibling = siblings[i];
				if (sibling is not null) {
					// Calculate priority based on distance from current page
					int distance = Math.Abs(i - currentIndex);
					// Distance 1 is Urgent, 2 to 3 High, and anything further Low. Distance 0 is
					// skipped above.
					PrefetchPriority priority = distance switch {
						1 => PrefetchPriority.Urgent,
						<= 3 => PrefetchPriority.High,
						_ => PrefetchPriority.Low
					};

					var siblingDescriptor = (MediaDescriptor.Image)sibling.ToDescriptor();
					hints.Add(new PrefetchHint(siblingDescriptor, priority, distance));
				}
			}
		}
	}
}
