/*
 * Declares the settings of a dialog for assigning Bates numbers to case records, with the records,
 * a first number, media ID text, and flags for skipping existing numbers and warning on conflicts.
 */
using CommunityToolkit.Mvvm.Input;
using OblaRo.Collections;
using OblaRo.Logging;
using OblaRo.Models;
using OblaRo.Services;

namespace OblaRo.ViewModels;

public interface IAddBatesNumbersViewModel : IDialogViewModel
{
    IReadOnlyArray<ICaseRecord> Records { get; set; }

    AssignBatesNumbersTo AssignTo { get; set; }
    string FirstBatesNumber { get; set; }
    string MediaIdCaption { get; set; }
    string MediaIds { get; set; }
    bool SkipExistingBatesNumbers { get; set; }
    bool WarnIfConflicts { get; set; }
    bool HasNotebooks { get; set; }
    string SelectedRecordsCaption { get; set; }
}

public enum AssignBatesNumbersTo
{
    SelectedRecords,
    FirstRecordAndSiblingsAfter,
    FirstRecordAndAllAfter
}
