using System.Diagnostics.CodeAnalysis;
using System.Windows;

namespace OblaRo.Views.Preferences;

[ServiceRegistration(CreationPolicy.Instance)]
[SuppressMessage("ReSharper", "RedundantExtendsListEntry")]
public partial class DiagnosticsPreferencesView : ScrollingViewBase<ViewModels.Preferences.IDiagnosticsPreferencesViewModel>
{
    /// <summary>
    /// Loads the XAML for log output, maximum log size and file location.
    /// </summary>
    public DiagnosticsPreferencesView()
    {
        InitializeComponent();
    }
}
