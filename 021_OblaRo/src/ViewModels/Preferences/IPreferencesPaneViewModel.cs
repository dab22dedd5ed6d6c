/*
 * Contract for one preferences pane: an async dirty check, reload and save, synchronous
 * validation, and toggles for visibility and advanced settings.
 */
using OblaRo.Models;

namespace OblaRo.ViewModels.Preferences
{
    public interface IPreferencesPaneViewModel : IViewModel, IObservableObject
    {
        Task<bool> IsDirty();

        Task Reload(bool reloadCaseSettings);

        bool Validate();

        Task SaveChanges();

        IPreferencesViewModelContext ViewModelContext { get; }

        bool ShowAdvancedSettings { get; set; }

        bool IsVisible { get; set; }
    }
}
