using OblaRo.Settings;
using OblaRo.Collections;
using OblaRo.Threading;

namespace OblaRo.ViewModels.Preferences;

/// <summary>
/// Represents the viewmodel context.
/// </summary>
public interface IPreferencesViewModelContext : IViewModelContext
    , IHasDispatcher
{
    /// <summary>
    /// Gets the list of registered hotkeys.
    /// </summary>
    IReadOnlyArray<CommandHotkeyViewModel> Hotkeys { get; }

    /// <summary>
    /// Re-load hotkeys from settings.
    /// </summary>
    void ReloadHotkeys();

    /// <summary>
    /// Gets the application defaults.
    /// </summary>
    /// <returns>Returns an awaitable task yielding application defaults.</returns>
    Task<IAppSettings> GetDefaults();
}
