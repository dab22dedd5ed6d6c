namespace OblaRo.ViewModels;

/// <summary>
/// The captions of a dialog's yes, no and cancel buttons.
/// </summary>
public interface IYesNoCancelCaptionConfig : IOkCancelCaptionConfig
{
    string NoCaption { get; set; }
}
