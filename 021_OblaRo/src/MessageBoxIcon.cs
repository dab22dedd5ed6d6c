namespace OblaRo;

/// <summary>
/// The icon a message box shows. Each pair of names that means the same icon shares a value.
/// </summary>
public enum MessageBoxIcon
{
    None = 0,
    Information,
    Question,
    QuestionMark = Question,
    Warning,
    Exclamation = Warning,
    Error,
    Stop = Error,
    Progress,
}
