using OblaRo.Logging;

namespace OblaRo.ViewModels.Diagnostics;

/// <summary>
/// A kind of feedback as the feedback dialog offers it, with its caption.
/// </summary>
public sealed record FeedbackType(FeedbackKind Kind, string Caption)
{
    public override string ToString() => Caption;
}
