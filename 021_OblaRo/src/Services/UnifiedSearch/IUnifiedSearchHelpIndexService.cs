/*
 * Declares warming, cancellable entry fetching and absolute-URL resolution for unified-search help
 * entries, whose kinds are page title, heading or content.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace OblaRo.Services.UnifiedSearch;

public interface IUnifiedSearchHelpIndexService
{
    void Warm();
    Task<IReadOnlyList<UnifiedSearchHelpEntry>> GetEntries(CancellationToken ct);
    string GetAbsoluteUrl(UnifiedSearchHelpEntry entry);
}

public enum UnifiedSearchHelpEntryKind
{
    PageTitle,
    Heading,
    Content,
}
