/*
 * Dialog contract where callers may set an initial profile name, then read the selected and saved
 * names, any of which may be null.
 */
using OblaRo.Devices;

namespace OblaRo.ViewModels.IO;

public interface IEncodingProfilesViewModel : IDialogViewModel, IHasDisplay, IYesNoCancelCaptionConfig, ICanUndo
{
    string? InitialProfileName { get; set; }

    string? SelectedProfileName { get; }

    string? InitialProfileSavedName { get; }
}
