using System.Windows.Controls;
using OblaRo.ViewModels.Preferences;

namespace OblaRo.Views.Preferences;

[ServiceRegistration(CreationPolicy.NonShared)]
public partial class MediaBarPreferencesView : ScrollingViewBase<IMediaBarPreferencesViewModel>
{
    #region Constructors

    /// <summary>
    /// Registered non-shared, so every resolve creates a fresh view.
    /// </summary>
    public MediaBarPreferencesView()
    {
        InitializeComponent();
    }

    #endregion Constructors
}
