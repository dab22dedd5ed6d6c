/*
 * Declares the search index source for preferences, with a warm-up call and a cancellable async
 * fetch.
 */
namespace OblaRo.ViewModels.Preferences
{
	public interface IPreferencesSearchIndexProvider
	{
		void Warm();

		Task<IReadOnlyList<PreferencesSearchEntry>> GetIndex(
			CancellationToken ct);
	}
}
