/*
 * Dialog contract with a read-only array of registrations and two mutable observable lists of
 * candidates and selected candidates.
 */
using OblaRo.Collections;
using OblaRo.Devices;

namespace OblaRo.ViewModels.MediaRegistration;

public interface IMediaRegistrationViewModel : IDialogViewModel, IHasDisplay, IYesNoCancelCaptionConfig, ICanUndo
{
    /// <summary>
    /// The model type is fully qualified because MediaRegistration alone would resolve to this
    /// namespace.
    /// </summary>
    IReadOnlyArray<OblaRo.Models.MediaRegistration> Registrations { get; }

    ObservableList<OblaRo.Models.MediaRegistration> SelectedRegistrationCandidates { get; }

    ObservableList<OblaRo.Models.MediaRegistration> RegistrationCandidates { get; }
}
