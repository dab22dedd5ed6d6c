using System;

namespace OblaRo.ViewModels.Preferences;

/// <summary>
/// A section of the preferences panel.
/// </summary>
public sealed record PreferencesSectionDefinition(
    string Key,
    string Title,
    Func<bool>? IsAvailable = null);
