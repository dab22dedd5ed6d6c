using OblaRo.IO.Import;
using OblaRo.Properties;
using OblaRo.Threading;

namespace OblaRo.ViewModels.MediaRegistration;

/// <summary>
/// A view model for a dialog that appears if any media item has an identification conflict.
/// </summary>
[ServiceRegistration(CreationPolicy.PerDependency, typeof(IIdConflictDialogViewModel))]
public class IdConflictDialogViewModel : DialogViewModelBase, IIdConflictDialogViewModel
{
    #region Fields

    /// <summary>
    /// These fields back the notifying properties below. Every write goes through
    /// Notifier.SetProperty so bound views see the change.
    /// </summary>
    private bool _applyToAll;
    private bool _discardAllAssociated;
    private string? _barcode;

    #endregion

    #region Commands

    /// <summary>
    /// Represents that the imported device should be kept regardless of the ID conflict.
    /// </summary>
    /// <returns>
    /// A task that represents the command request.
    /// </returns>
    public async Task HandleKeepBothClick()
    {
        // The result is set before closing so it is already in place when the dialog's close
        // completes.
        ConflictResult = IdConflictAlertConflictResult.KeepBoth;
        await TryClose(DialogResult.Yes);
    }

    /// <summary>
    /// Represents that the imported device should replace the old one.
    /// </summary>
    /// <returns>
    /// A task that represents the command request.
    /// </returns>
    public async Task HandleReplaceClick()
    {
        // DiscardAllAssociated only affects the replace choice. Keep both ignores it.
        if (DiscardAllAssociated)
        {
            ConflictResult = IdConflictAlertConflictResult.ReplaceAndDiscardAssociatedRecords;
        }
        else
        {
            ConflictResult = IdConflictAlertConflictResult.ReplaceAndKeepAssociatedRecords;
        }

        // Both handlers close with DialogResult.Yes, so callers must read ConflictResult to tell
        // the choices apart. Within this class it is set only by these two handlers and stays null
        // otherwise.
        await TryClose(DialogResult.Yes);
    }

    #endregion

    #region Properties

    /// <summary>
    /// Gets the result to return to the caller.
    /// </summary>
    /// <value>
    /// Value that represents the result to return to the caller.
    /// </value>
    public IdConflictAlertConflictResult? ConflictResult { get; protected set; }

    /// <summary>
    /// Gets or sets the barcode used to identify the media item that has caused the conflict.
    /// </summary>
    /// <value>
    /// A barcode used to identify the media item that has caused the conflict.
    /// </value>
    public string? Barcode
    {
        get => _barcode;
        set => Notifier.SetProperty(ref _barcode, value);
    }

    /// <summary>
    /// Gets or sets a value indicating whether any additional ID conflicts should automatically
    /// be handled using the user selected options within this dialog
    /// </summary>
    /// <value>
    /// Value that represents whether any additional ID conflicts should automatically be handled
    /// using the user selected options within this dialog
    /// </value>
    public bool ApplyToAll
    {
        // The flag is only stored and exposed here. Applying it to later conflicts is left to
        // whoever reads it after the dialog closes.
        get => _applyToAll;
        set => Notifier.SetProperty(ref _applyToAll, value);
    }

    /// <summary>
    /// Gets or sets a value indicating whether any records associated with the media item should
    /// also be removed.
    /// </summary>
    /// <value>
    /// Value that represents whether any records associated with the media item should also be
    /// removed.
    /// </value>
    public bool DiscardAllAssociated
    {
        get => _discardAllAssociated;
        set => Notifier.SetProperty(ref _discardAllAssociated, value);
    }

    #endregion

    /// <summary>
    /// Initializes a new instance of the <see cref="IdConflictDialogViewModel"/> class.
    /// </summary>
    /// <param name="viewModelContext">
    /// A value that provides access to common services required by the view and view model
    /// infrastructure.
    /// </param>
    public IdConflictDialogViewModel(IViewModelContext viewModelContext)
        : base(viewModelContext)
    {
        // The title is a literal rather than a resource string.
        DisplayName = "Media ID Conflict";
    }
}
