namespace OblaRo.Services.UnifiedSearch;

/// <summary>
/// The unified search's provider of suggestions.
/// </summary>
public interface IUnifiedSearchSuggestionProvider : IUnifiedSearchProvider
{
}
