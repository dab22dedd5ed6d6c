/*
 * Publish-lock dialog code-behind in which each of two buttons starts an asynchronous model
 * operation and returns without awaiting it.
 */
using OblaRo.Extensions;
using OblaRo.Logging;
using OblaRo.ViewModels.Presentation;
using System.Windows;
using System.Windows.Controls;

namespace OblaRo.Views.Presentation;

[ServiceRegistration(CreationPolicy.Transient)]
public partial class PublishLockDialogView : PublishLockDialogViewBase
{
    #region Constructors

    public PublishLockDialogView()
    {
        InitializeComponent();
    }

    #endregion

    private PublishLockDialogViewModel? Model => DataContext as PublishLockDialogViewModel;

    /// <summary>
    /// A missing model makes the click a no-op; the operation's failure handling goes to
    /// HandleFaulted with the View log aspect.
    /// </summary>
    private void HandleContinueClick(object sender, RoutedEventArgs e) => Model?.Continue().HandleFaulted(LogAspect.View);

    private void HandleAdmitL1AndContinueClick(object sender, RoutedEventArgs e) => Model?.AdmitL1AndContinue().HandleFaulted(LogAspect.View);
}
