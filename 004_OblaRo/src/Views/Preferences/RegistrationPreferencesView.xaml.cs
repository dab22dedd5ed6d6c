using OblaRo.ViewModels.Preferences;

namespace OblaRo.Views.Preferences;

/// <summary>
/// Interaction logic for RegistrationPreferencesView.xaml
/// </summary>
[ServiceRegistration(CreationPolicy.NonShared)]
public partial class RegistrationPreferencesView : ScrollingViewBase<IRegistrationPreferencesViewModel>
{
    #region Constructors

    /// <summary>
    /// Registered non-shared, so each resolve yields a separate view instance.
    /// </summary>
    public RegistrationPreferencesView()
    {
        InitializeComponent();
    }

    #endregion Constructors
}
