/*
 * Dialog contract whose only own member is an observable list of Bates number strings.
 */
using OblaRo.Collections;
using OblaRo.Devices;

namespace OblaRo.ViewModels.MediaRegistration;

public interface IBatesConflictDialogViewModel : IDialogViewModel, IHasDisplay, IYesNoCancelCaptionConfig, ICanUndo
{
    IObservableList<string> BatesNumbers { get; }
}
