using OblaRo.ViewModels.Designations;

namespace OblaRo.Views.Designations;

/// <summary>
/// Interaction logic for AutoSyncView.xaml.
/// </summary>
[ServiceRegistration]
public partial class AutoSyncView : AutoSyncViewBase
{
    /// <summary>
    /// Initializes a new instance of the <see cref="AutoSyncView"/> class.
    /// </summary>
    public AutoSyncView()
        => InitializeComponent();
}

/// <summary>
/// Defines base class for all <see cref="AutoSyncView"/> types.
/// </summary>
public abstract class AutoSyncViewBase : ViewBase<IAutoSyncViewModel>
{
    /// <summary>
    /// Initializes a new instance of the <see cref="AutoSyncViewBase"/> class.
    /// </summary>
    protected AutoSyncViewBase()
    {
    }
}
