using OblaRo.ViewModels.Designations;
using System.Windows;

namespace OblaRo.Views.Designations;

/// <summary>
/// Interaction logic for AutoSyncStoreView.xaml.
/// </summary>
[ServiceRegistration]
public partial class AutoSyncStoreView : AutoSyncStoreViewBase
{
    /// <summary>
    /// Initializes a new instance of the <see cref="AutoSyncStoreView"/> class.
    /// </summary>
    public AutoSyncStoreView()
        => InitializeComponent();
}

/// <summary>
/// Defines base class for all <see cref="AutoSyncStoreView"/> types.
/// </summary>
public abstract class AutoSyncStoreViewBase : ViewBase<IAutoSyncStoreViewModel>
{
    /// <summary>
    /// Initializes a new instance of the <see cref="AutoSyncStoreViewBase"/> class.
    /// </summary>
    protected AutoSyncStoreViewBase()
    {
    }
}
