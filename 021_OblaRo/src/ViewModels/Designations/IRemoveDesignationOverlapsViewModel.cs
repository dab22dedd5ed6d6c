using OblaRo.Collections;
using OblaRo.Devices;
using OblaRo.Models;

namespace OblaRo.ViewModels.Designations;

/// <summary>
/// View model for the Remove Overlapping Designations dialog.
/// </summary>
public interface IRemoveDesignationOverlapsViewModel : IDialogViewModel, IHasDisplay, IYesNoCancelCaptionConfig, ICanUndo
{
    /// <summary>
    /// Gets or sets the media records to process.
    /// </summary>
    IReadOnlyArray<IMediaRecord> Records { get; set; }

    /// <summary>
    /// Gets the resulting scripts with their overlapping designations removed.
    /// </summary>
    IReadOnlyList<IScriptRecord> ScriptsWithOverlapsRemoved { get; }

    bool DoNotSave { get; set; }
}

/// <summary>
/// Unknown is the zero value, so default(RemoveDesignationOverlapsMethod) and any unassigned field
/// of this type read as Unknown.
/// </summary>
public enum RemoveDesignationOverlapsMethod
{
    Unknown,

    ByHighlighterPriority,

    ToOverlapHighlighter,
}
