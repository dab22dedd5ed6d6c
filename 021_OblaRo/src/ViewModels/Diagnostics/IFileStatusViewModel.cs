/*
 * Dialog contract that shows a settable array of file statuses with status and footer text, plus
 * an optional default file name for saving.
 */
using OblaRo.Collections;
using OblaRo.Devices;
using OblaRo.IO;

namespace OblaRo.ViewModels.Diagnostics;

public interface IFileStatusViewModel : IDialogViewModel, IHasDisplay, IYesNoCancelCaptionConfig, ICanUndo
{
    IReadOnlyArray<IFileStatus> Items { get; set; }

    string Status { get; set; }

    string Footer { get; set; }

    string? SaveToFileDefaultName { get; set; }
}
