#region

using System.Windows;
using OblaRo.ViewModels.Presentation;

#endregion

namespace OblaRo.Views.Presentation;

/// <summary>
///     Interaction logic for ManageStampsDialogView.xaml
/// </summary>
[ServiceRegistration(CreationPolicy.Shared)]
public partial class ManageStampsDialogView
{
    #region Construction

    /// <summary>
    ///     Initializes a new instance of the <see cref="ManageStampsDialogView" /> class.
    /// </summary>
    public ManageStampsDialogView()
    {
        // Loads the XAML markup and wires the Cancel and OK Click handlers; the named labels such
        // as lbl_Name stay null until this call has run.
        InitializeComponent();
    }

    #endregion
}

/// <summary>
///     <see cref="UserControl" /> base class for
///     <see cref="ManageStampsDialogView" />.
/// </summary>
public abstract class ManageStampsDialogViewBase : DialogViewBase<IManageStampsDialogViewModel>;
