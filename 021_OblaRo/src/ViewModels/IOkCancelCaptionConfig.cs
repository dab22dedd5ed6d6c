namespace OblaRo.ViewModels;

/// <summary>
/// The captions of a dialog's confirming and cancelling buttons.
/// </summary>
public interface IOkCancelCaptionConfig
{
    string YesOkCaption { get; set; }

    string CancelCaption { get; set; }
}
