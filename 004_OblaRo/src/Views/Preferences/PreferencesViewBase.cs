/*
 * Shared abstract base for preferences dialog views, typed to IPreferencesViewModel.
 */
using OblaRo.ViewModels.Preferences;

namespace OblaRo.Views.Preferences
{
    public abstract class PreferencesViewBase : DialogViewBase<IPreferencesViewModel>
    {
        protected PreferencesViewBase()
        {
        }
    }
}
