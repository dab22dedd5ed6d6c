using OblaRo.ViewModels;

namespace OblaRo.Views;

/// <summary>
/// The license agreement dialog: the agreement's page and the choice to accept or decline it.
/// </summary>
[ServiceRegistration]
public partial class EulaView : EulaViewBase
{
    public EulaView()
    {
        InitializeComponent();
    }
}

/// <summary>
/// Closed base type that the XAML root names.
/// </summary>
public abstract class EulaViewBase : DialogViewBase<IEulaViewModel>
{
    protected EulaViewBase() { }
}
