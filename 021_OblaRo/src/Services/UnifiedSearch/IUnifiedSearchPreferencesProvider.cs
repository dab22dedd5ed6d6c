namespace OblaRo.Services.UnifiedSearch;

/// <summary>
/// The unified search's provider of preference results.
/// </summary>
public interface IUnifiedSearchPreferencesProvider : IUnifiedSearchProvider
{
}
