/*
 * Routes the stamp dialog's button clicks to its view model, with each handler forwarding to
 * exactly one view model operation and doing nothing while no view model is set.
 */
#region

using System.Windows;
using OblaRo.Extensions;
using OblaRo.Logging;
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
        // Loads the control's XAML markup, which must happen before any of its named elements are
        // used.
        InitializeComponent();
    }

    #endregion

    /// <summary>
    /// The null-conditional call turns a click that arrives before a view model is attached into a
    /// no-op.
    /// </summary>
    private void HandleAddSvgStampClick(object sender, RoutedEventArgs e) => ViewModel?.AddSvgStamp();

    private void HandleAddTextStampClick(object sender, RoutedEventArgs e) => ViewModel?.AddTextStamp();

    private void HandleDuplicateSelectedClick(object sender, RoutedEventArgs e) => ViewModel?.DuplicateSelected();

    private void HandleMoveSelectedUpClick(object sender, RoutedEventArgs e) => ViewModel?.MoveSelectedUp();

    private void HandleMoveSelectedDownClick(object sender, RoutedEventArgs e) => ViewModel?.MoveSelectedDown();

    /// <summary>
    /// Remove, ImportSvgFile and ResetToDefaultStamps hand their results to HandleFaulted, tagged
    /// with the view log aspect.
    /// </summary>
    private void HandleRemoveClick(object sender, RoutedEventArgs e) => ViewModel?.Remove().HandleFaulted(LogAspect.View);

    private void HandleImportSvgFileClick(object sender, RoutedEventArgs e) => ViewModel?.ImportSvgFile().HandleFaulted(LogAspect.View);

    /// <summary>
    /// The ?. short-circuits the whole chain, so HandleFaulted is skipped too when ViewModel is
    /// null.
    /// </summary>
    private void HandleResetToDefaultStampsClick(object sender, RoutedEventArgs e) => ViewModel?.ResetToDefaultStamps().HandleFaulted(LogAspect.View);
}

/// <summary>
///     <see cref="UserControl" /> base class for
///     <see cref="ManageStampsDialogView" />.
/// </summary>
public abstract class ManageStampsDialogViewBase : DialogViewBase<IManageStampsDialogViewModel>;
