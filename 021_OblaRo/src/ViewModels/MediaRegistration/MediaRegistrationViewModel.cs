using OblaRo.Collections;
using OblaRo.Services;

namespace OblaRo.ViewModels.MediaRegistration;

/// <summary>
/// The media registration dialog: the register media command fills the candidates, and the
/// candidates left checked and free of errors are the registrations it goes on to register.
/// </summary>
[ServiceRegistration(CreationPolicy.PerDependency, typeof(IMediaRegistrationViewModel))]
public class MediaRegistrationViewModel : CaseScopedDialogViewModel, IMediaRegistrationViewModel
{
    public MediaRegistrationViewModel(ICaseContext caseContext, IViewModelContext viewModelContext)
        : base(caseContext, viewModelContext)
    {
    }

    public IReadOnlyArray<OblaRo.Models.MediaRegistration> Registrations =>
        RegistrationCandidates.Where(r => r.IsSelected && !r.HasError).ToReadOnly();

    public ObservableList<OblaRo.Models.MediaRegistration> SelectedRegistrationCandidates { get; } = new();

    public ObservableList<OblaRo.Models.MediaRegistration> RegistrationCandidates { get; } = new();
}
