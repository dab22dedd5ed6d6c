namespace OblaRo;

/// <summary>
/// The order of a message box's buttons. Names that describe the same order share a value.
/// </summary>
public enum MessageBoxButtonOrder
{
    /// <summary>The confirming button comes first.</summary>
    LeftToRight = 0,
    Default = LeftToRight,
    Normal = LeftToRight,
    OkFirst = LeftToRight,
    YesFirst = LeftToRight,
    YesNo = LeftToRight,
    YesNoCancel = LeftToRight,
    PrimaryFirst = LeftToRight,
    ConfirmationFirst = LeftToRight,

    /// <summary>The confirming button comes last.</summary>
    RightToLeft,
    Flipped = RightToLeft,
    DefaultLast = RightToLeft,
    NoYes = RightToLeft,
    NoAndYes = RightToLeft,
    NoYesCancel = RightToLeft,
    NoCancelYes = RightToLeft,
    CancelNo = RightToLeft,
    SecondaryPrimary = RightToLeft,

    /// <summary>The confirming button is destructive and comes last, with no default focus.</summary>
    Destructive,
    NegativePrimary = Destructive,
    NoFocus = Destructive,

    /// <summary>Cancel sits between the other two buttons.</summary>
    CancelCenterOk,
    TwoThree = CancelCenterOk,
}
