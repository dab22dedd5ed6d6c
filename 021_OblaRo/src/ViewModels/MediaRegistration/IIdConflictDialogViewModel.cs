/*
 * Dialog contract where callers set the barcode, then read whether the choice applies to all and
 * which resolution was picked.
 */
using OblaRo.Devices;

namespace OblaRo.ViewModels.MediaRegistration;

public interface IIdConflictDialogViewModel : IDialogViewModel, IHasDisplay, IYesNoCancelCaptionConfig, ICanUndo
{
    string Barcode { get; set; }

    bool ApplyToAll { get; }

    /// <summary>
    /// Nullable, so callers must handle the case where there is no result.
    /// </summary>
    IdConflictAlertConflictResult? ConflictResult { get; }
}

public enum IdConflictAlertConflictResult
{
    KeepBoth,
    ReplaceAndKeepAssociatedRecords,
    ReplaceAndDiscardAssociatedRecords,
}
