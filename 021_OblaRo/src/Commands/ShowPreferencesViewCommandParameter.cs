/*
 * Carries optional search text and a target entry for opening preferences; both default to null.
 */
using OblaRo.ViewModels.Preferences;
using OblaRo.Services;

using OblaRo.Threading;

namespace OblaRo.Commands;

public sealed record ShowPreferencesViewCommandParameter(
    string SearchText = null,
    PreferencesSearchEntry Target = null
);
