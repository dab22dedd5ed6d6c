/*
 * Base for preferences panes: it narrows the shared context to the preferences context, adds an
 * advanced-settings flag, and defaults to reporting clean and valid and saving nothing.
 */
using System.Threading.Tasks;
using OblaRo.Settings;

namespace OblaRo.ViewModels.Preferences
{
    public abstract class PreferencesPaneViewModelBase : ViewModelBase, IPreferencesPaneViewModel
    {
        private bool _showAdvancedSettings;

        public abstract Task Reload(bool reloadCaseSettings);

        protected PreferencesPaneViewModelBase(IPreferencesViewModelContext viewModelContext)
            : base(viewModelContext)
        {
        }

        /// <summary>
        /// Falls back to the base type's text when DisplayName is null.
        /// </summary>
        public override string ToString() => DisplayName ?? base.ToString();

        /// <summary>
        /// Hides the base property with the narrower type; the cast throws InvalidCastException if
        /// the stored context is another type.
        /// </summary>
        public IPreferencesViewModelContext ViewModelContext => (IPreferencesViewModelContext)base.ViewModelContext;

        public bool IsVisible
        {
            get => base.IsVisible;
            set => base.IsVisible = value;
        }

        public bool ShowAdvancedSettings
        {
            get => _showAdvancedSettings;
            set => Notifier.SetProperty(ref _showAdvancedSettings, value, nameof(ShowAdvancedSettings));
        }

        public virtual Task<bool> IsDirty() => Task.FromResult(false);

        public virtual bool Validate() => true;

        public virtual Task SaveChanges() => Task.CompletedTask;

        /// <summary>
        /// Only derived panes can call this; it awaits the context's defaults.
        /// </summary>
        protected async Task<IAppSettings> GetDefaults()
        {
            return await ViewModelContext.GetDefaults();
        }
    }
}
