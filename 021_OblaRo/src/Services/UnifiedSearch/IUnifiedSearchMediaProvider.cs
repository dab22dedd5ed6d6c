namespace OblaRo.Services.UnifiedSearch;

/// <summary>
/// The unified search's provider of media results.
/// </summary>
public interface IUnifiedSearchMediaProvider : IUnifiedSearchProvider
{
}
