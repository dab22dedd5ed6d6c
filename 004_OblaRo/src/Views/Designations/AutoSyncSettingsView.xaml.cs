using OblaRo.ViewModels.Designations;

namespace OblaRo.Views.Designations;

/// <summary>
/// Interaction logic for AutoSyncSettingsView.xaml.
/// </summary>
[ServiceRegistration]
public partial class AutoSyncSettingsView : AutoSyncSettingsViewBase
{
    /// <summary>
    /// Initializes a new instance of the <see cref="AutoSyncSettingsView"/> class.
    /// </summary>
    public AutoSyncSettingsView()
        => InitializeComponent();
}

/// <summary>
/// Defines base class for all <see cref="AutoSyncSettingsView"/> types.
/// </summary>
public abstract class AutoSyncSettingsViewBase : ViewBase<IAutoSyncSettingsViewModel>
{
    /// <summary>
    /// Initializes a new instance of the <see cref="AutoSyncSettingsViewBase"/> class.
    /// </summary>
    protected AutoSyncSettingsViewBase()
    {
    }
}
