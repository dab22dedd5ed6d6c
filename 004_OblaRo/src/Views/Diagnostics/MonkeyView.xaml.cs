using System.Windows.Controls;
using OblaRo.Extensions;
using OblaRo.ViewModels.Diagnostics;

namespace OblaRo.Views.Diagnostics;

[ServiceRegistration(CreationPolicy.NonShared)]
public partial class MonkeyView : MonkeyViewBase
{
    #region Constructors

    public MonkeyView()
    {
        InitializeComponent();
    }

    #endregion Constructors
}

/// <summary>
/// Fixes the window's view model type to IMonkeyViewModel for MonkeyView.
/// </summary>
public abstract class MonkeyViewBase : WindowViewBase<IMonkeyViewModel>;
