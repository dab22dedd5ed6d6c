using OblaRo.Collections;
using OblaRo.Models;
using OblaRo.Services;

namespace OblaRo.ViewModels.MediaRegistration;

/// <summary>
/// The media registration dialog: the register media command fills the candidates, and the
/// candidates left checked and free of errors are the registrations it goes on to register.
/// </summary>
[ServiceRegistration(CreationPolicy.PerDependency, typeof(IMediaRegistrationViewModel))]
public class MediaRegistrationViewModel : CaseScopedDialogViewModel, IMediaRegistrationViewModel
{
    private readonly Func<IIdConflictDialogViewModel> _idConflictDialogFactory;

    private readonly Func<IBatesConflictDialogViewModel> _batesConflictDialogFactory;

    private readonly Func<IViewModel, IMediaRegistrationContextualMenuViewModel> _contextualMenuModelFactory;

    public MediaRegistrationViewModel(Func<IIdConflictDialogViewModel> idConflictDialogFactory, Func<IBatesConflictDialogViewModel> batesConflictDialogFactory, Func<IViewModel, IMediaRegistrationContextualMenuViewModel> contextualMenuModelFactory, ICaseContext caseContext, IViewModelContext viewModelContext)
        : base(caseContext, viewModelContext)
    {
        _idConflictDialogFactory = idConflictDialogFactory;
        _batesConflictDialogFactory = batesConflictDialogFactory;
        _contextualMenuModelFactory = contextualMenuModelFactory;
    }

    /// <summary>The candidate list's menu, which the shared view model context has none of.</summary>
    protected override IContextualMenuViewModel? CreateContextualMenuModel() => _contextualMenuModelFactory(this);

    public IReadOnlyArray<OblaRo.Models.MediaRegistration> Registrations =>
        RegistrationCandidates.Where(r => r.IsSelected && !r.HasError).ToReadOnly();

    public ObservableList<OblaRo.Models.MediaRegistration> SelectedRegistrationCandidates { get; } = new();

    public ObservableList<OblaRo.Models.MediaRegistration> RegistrationCandidates { get; } = new();

    /// <summary>
    /// The registrar refuses a registration whose ID an existing record holds until it says how to settle it, so
    /// each one asks the ID conflict dialog (Keep Both, Replace); cancelling it keeps this dialog open, as does
    /// cancelling the Bates number conflict dialog.
    /// </summary>
    protected override async Task<bool> ValidateYesResult()
    {
        var registrar = CaseContext.MediaRegistrar;
        // The registrar caches which IDs the case holds, and media added since the last check holds some.
        registrar.ClearIdCache();
        await registrar.ValidateL1Ids(Registrations);

        IdConflictAlertConflictResult? forAll = null;
        foreach (var registration in Registrations.Where(r => r.Status.HasFlag(MediaRegistrationStatus.IdConflictWithExisting)))
        {
            var result = forAll;
            if (result is null)
            {
                var dialog = _idConflictDialogFactory();
                dialog.Barcode = registration.L1Media.Id;
                if (await dialog.ShowDialog() != DialogResult.Yes)
                    return false;
                result = dialog.ConflictResult;
                if (dialog.ApplyToAll)
                    forAll = result;
            }

            registration.ConflictResolutionMethod = result switch
            {
                IdConflictAlertConflictResult.KeepBoth => MediaRegistrationConflictResolutionMethod.AddAndAutoUpdateId,
                IdConflictAlertConflictResult.ReplaceAndDiscardAssociatedRecords => MediaRegistrationConflictResolutionMethod.ReplaceAndDeleteAssociatedRecords,
                _ => MediaRegistrationConflictResolutionMethod.ReplaceAndUpdateAssociatedRecords,
            };
        }

        // Bates numbers the case holds or two new pages share are listed for the user to accept.
        var bates = await registrar.ValidateBatesNumbers(Registrations);
        if (bates.Count > 0)
        {
            var dialog = _batesConflictDialogFactory();
            dialog.BatesNumbers.SetItems(bates);
            if (await dialog.ShowDialog() != DialogResult.Yes)
                return false;
        }

        return await base.ValidateYesResult();
    }
}
