namespace OblaRo.Services.UnifiedSearch;

/// <summary>
/// The unified search's provider of command results.
/// </summary>
public interface IUnifiedSearchCommandProvider : IUnifiedSearchProvider
{
}
