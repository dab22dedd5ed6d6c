
namespace OblaRo.ViewModels.Preferences;



//-------------------------------------------------------------------------------------------------
/// <summary>	A match found by the preferences search. </summary>
//-------------------------------------------------------------------------------------------------

public sealed record PreferencesSearchMatch(PreferencesSearchEntry Entry, int Score,
	int Position, PreferencesSearchMatchLocation MatchedOn);
