/*
 * Declares a dialog contract where callers set the Source script, then read back the name format,
 * split method and beginning media id, which have getters only.
 */
using OblaRo.Devices;
using OblaRo.Models;
using OblaRo.Settings;

namespace OblaRo.ViewModels.Designations;

public interface ISplitDesignationListViewModel : IDialogViewModel, IHasDisplay, IYesNoCancelCaptionConfig, ICanUndo
{
    DesignationScript Source { get; set; }

    string NameFormat { get; }

    ScriptSplitMethod SplitMethod { get; }

    string BeginMediaId { get; }
}
