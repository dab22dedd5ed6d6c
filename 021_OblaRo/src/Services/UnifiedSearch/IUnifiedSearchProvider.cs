using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using OblaRo.ViewModels;

namespace OblaRo.Services.UnifiedSearch;

// Headless, cancellable search counterpart to an IFileSearchProvider. A provider declares an identity
// (stable order and per-kind filter) and a search action; an App-layer provider adapter applies the
// filter and order and projects ProviderMatch values into UnifiedSearchResultViewModels.
public interface IUnifiedSearchProvider
{
    // Header shown once above the provider's own results section.
    string GroupName { get; }

    // Stable section order. Providers never sort each other; the adapter places sections by this.
    int GroupOrder { get; }

    // Per-kind filter display name ("Help Files")
    string FilterName { get; }

    // True when the provider can serve searches right now. Read fresh per use, so a change of
    // state (case closed, availability lost mid-session) takes effect on the next search.
    bool IsAvailable { get; }

    // Marks the start of a search session: a keystroke is about to issue a set of searches.
    // A provider that logs searches keeps one requester identity for the whole session, so
    // rapid keystrokes log once rather than once per keystroke.
    void BeginSession();

    /// <summary>
    /// Honour ct: a newer keystroke cancels the older search, and its results are discarded. Each
    /// call returns only this provider's results; the adapter applies the filter and places the
    /// section by GroupOrder.
    /// </summary>
    Task<IReadOnlyList<UnifiedSearchResultViewModel>> Search(string query, CancellationToken ct);
}
