namespace OblaRo.ViewModels;

/// <summary>
/// Captions handed to a confirmation dialog that the caller does not create itself.
/// </summary>
public class OkCancelCaptionConfig : IOkCancelCaptionConfig
{
    public string YesOkCaption { get; set; } = "OK";

    public string CancelCaption { get; set; } = "Cancel";
}
