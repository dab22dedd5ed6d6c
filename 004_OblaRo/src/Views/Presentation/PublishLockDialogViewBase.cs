/*
 * Abstract dialog base binding publish-lock dialogs to their view model and
 * PublishLockDialogResult type.
 */
using OblaRo.ViewModels.Presentation;
using System.Windows;
using System.Windows.Controls;

namespace OblaRo.Views.Presentation;

public abstract class PublishLockDialogViewBase : DialogViewBase<IPublishLockDialogViewModel, PublishLockDialogResult>
{
}
