using System.Diagnostics.CodeAnalysis;
using System.Windows;

namespace OblaRo.Views.Preferences;

[ServiceRegistration(CreationPolicy.Instance)]
[SuppressMessage("ReSharper", "RedundantExtendsListEntry")]
public partial class DesignationsPreferencesView : ScrollingViewBase<ViewModels.Preferences.IDesignationsPreferencesViewModel>
{
    /// <summary>
    /// Loads the XAML for both designation text layouts plus the media preload options.
    /// </summary>
    public DesignationsPreferencesView()
    {
        InitializeComponent();
    }
}
