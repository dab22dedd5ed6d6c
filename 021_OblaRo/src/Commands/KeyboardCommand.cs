using OblaRo.Collections;
using OblaRo.Commands.Designations;
using OblaRo.IO.Export;
using OblaRo.IO.Import;
using OblaRo.Models;
using OblaRo.Settings;

namespace OblaRo.Commands;

/// <summary>Identifies the group a command belongs to.</summary>
public enum CommandCategory
{
    /// <summary>
    /// General is zero, so an unset category falls into the general group.
    /// </summary>
    General = 0,
    Annotation,
    Designations,
    Media,
    Playback,
    Presentation,
}

/// <summary>Identifies the field of a record to edit.</summary>
public enum EditRecordCommandField
{
    Name,
    /// <summary>
    /// Edits the ID or order number, which is distinct from the Bates number below.
    /// </summary>
    ID,
    BatesNumber,
}

/// <summary>
/// Type of additional input required to execute the command. Currently,
/// only one level of input is supported.
/// </summary>
public enum DesignationWizardInput
{
    /// <summary>
    /// None is defined as Default, so both names share the value zero and compare equal.
    /// </summary>
    None = Default,
    Default = 0,
    RecordParameter
}

/// <summary>Identifies the progress result of a command.</summary>
public enum CommandResultStatus
{
    /// <summary>
    /// Error is the first member and so the zero default of an uninitialized status.
    /// </summary>
    Error,

    /// <summary>The command action was cancelled outside the execution process.</summary>
    Cancelled,

    /// <summary>The command executed successfully.</summary>
    Completed,
}

public interface IDesignationCommands
{
    /// <summary>
    /// Groups the designation commands so they can be resolved through one dependency.
    /// </summary>
    IAddDesignationCommand AddDesignation { get; }
    ISplitDesignationListCommand SplitDesignationList { get; }
    ISaveTunePositionCommand SaveTunePosition { get; }
    ISaveTunePositionAndSelectNextCommand SaveTunePositionAndSelectNext { get; }
    IClearLinkedMediaCommand ClearLinkedMedia { get; }
    IToggleScrollingTextCommand ToggleScrollingText { get; }
    IToggleVideoCommand ToggleVideo { get; }
    IToggleLinkSplitScreenCommand ToggleLinkSplitScreen { get; }
    IPreviewTunePositionCommand PreviewTunePosition { get; }
}

/// <summary>
/// Records inherited from both base interfaces resolve to one property when implemented implicitly.
/// </summary>
public interface ICreateReportCommandParameter : IRecordCommandParameter, IHasRecords
{
    ReportTypeSettings Settings { get; }
}

public interface IAddNewRecordCommandParameter : IRecordCommandParameter, IHasRecords
{
    /// <summary>
    /// Null when the new record has no parent to attach to.
    /// </summary>
    IParentRecord? ParentRecord { get; }

    /// <summary>
    /// Gets the zero-based position at which to insert the record in a 
    /// <see cref="IChildRecordListBase"/>.
    /// </summary>
    int InsertPosition { get; }

    /// <summary>
    /// Gets the name used when a name is not provided by user input or
    /// specified in settings.
    /// </summary>
    string DefaultName { get; }

    /// <summary>
    /// Gets the ID used when a ID/order number is not provided by user input 
    /// or specified in settings.
    /// </summary>
    string DefaultId { get; }
}
