using OblaRo.Collections;
using OblaRo.Models;
using OblaRo.Properties;

namespace OblaRo.ViewModels.MediaRegistration;

/// <summary>
/// A view model that represents a contextual menu shown in the media registration view.
/// </summary>
[ServiceRegistration(CreationPolicy.PerDependency, typeof(IMediaRegistrationContextualMenuViewModel))]
public class MediaRegistrationContextualMenuViewModel : ContextualMenuViewModel, IMediaRegistrationContextualMenuViewModel
{
    /// <summary>
    /// Gets the view model target as a media registration view model.
    /// </summary>
    /// <value>
    /// The view model target as a media registration view model.
    /// </value>
    public new IMediaRegistrationViewModel Target => (IMediaRegistrationViewModel)base.Target;

    #region Fields

    /// <summary>
    /// These fields back the flags the menu binds to. They hold whatever was computed at the last
    /// PrepareForShowOverride.
    /// </summary>
    private bool _anyChecked;
    private bool _anyUnchecked;
    private bool _anySelected;

    #endregion

    /// <summary>
    /// Gets a value indicating whether at least one of the media items is included.
    /// </summary>
    /// <value>
    /// Value that indicates whether at least one of the media items is included.
    /// </value>
    public bool AnyChecked
    {
        get => _anyChecked;
        set => Notifier.SetProperty(ref _anyChecked, value);
    }

    /// <summary>
    /// Gets a value indicating whether at least one of the media items is not included.
    /// </summary>
    /// <value>
    /// Value that indicates whether at least one of the media items is not included.
    /// </value>
    public bool AnyUnchecked
    {
        get => _anyUnchecked;
        set => Notifier.SetProperty(ref _anyUnchecked, value);
    }

    /// <summary>
    /// Gets a value indicating whether at least one of the media items is selected.
    /// </summary>
    /// <value>
    /// Value that indicates whether at least one of the media items is selected.
    /// </value>
    public bool AnySelected
    {
        get => _anySelected;
        set => Notifier.SetProperty(ref _anySelected, value);
    }

    /// <summary>
    /// Initializes a new instance of the MediaRegistrationContextualMenuViewModel class.
    /// </summary>
    /// <param name="target">The view model that will be the target of the menu commands.</param>
    /// <param name="viewModelContext">
    /// A value that provides access to common services required by the view and view model
    /// infrastructure.
    /// </param>
    public MediaRegistrationContextualMenuViewModel(
        IViewModel target,
        IViewModelContext viewModelContext)
        : base(target, viewModelContext)
    {
    }

    /// <see cref="ContextualMenuViewModel.PrepareForShowOverride"/>
    protected override bool PrepareForShowOverride()
    {
        // The flags are recomputed from the selected candidates each time the menu is about to
        // show. They reflect the selection at that moment and do not track later changes.
        var items = Target.SelectedRegistrationCandidates.ReadOnly;
        // Checked and unchecked refer to a candidate's IsSelected, meaning whether it is included.
        // Both can be true at once for a mixed selection. With no selected candidates, all three
        // flags are false.
        AnyChecked = items.Any(i => i.IsSelected);
        AnyUnchecked = items.Any(i => !i.IsSelected);
        // AnySelected only counts how many candidates are in the selection, regardless of whether
        // they are included.
        AnySelected = items.Count > 0;
        // The method always returns true, so the menu opens even with an empty selection, with
        // every flag false.
        return true;
    }
}
