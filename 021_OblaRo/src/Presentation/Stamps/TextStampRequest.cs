namespace OblaRo.Presentation.Stamps;

/// <summary>
///     The parameters for a user-decided text stamp: its text, font family, weight, slant and border.
/// </summary>
public sealed record TextStampRequest(
    string Text,
    string FontFamily,
    bool   IsBold,
    bool   IsItalic,
    TextStampBorder Border);
