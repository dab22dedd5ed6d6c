namespace OblaRo.Services.UnifiedSearch;

/// <summary>
/// The unified search's provider of help results.
/// </summary>
public interface IUnifiedSearchHelpProvider : IUnifiedSearchProvider
{
}
