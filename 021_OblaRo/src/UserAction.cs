using Humanizer;
using OblaRo.Commands;

namespace OblaRo;

/// <summary>
/// A user action as undo/redo entries and their captions name it.
/// </summary>
public sealed class UserAction
{
    /// <summary>
    /// The type's words make the caption; a target label replaces the first word, so
    /// AnnotationAdded with "Callout" reads "Callout Added".
    /// </summary>
    public UserAction(UserActionType type, string? targetLabel = null)
    {
        Type = type;
        var words = type.Humanize(LetterCasing.Title);
        if (!string.IsNullOrWhiteSpace(targetLabel))
        {
            var space = words.IndexOf(' ');
            words = space < 0 ? targetLabel : targetLabel + words[space..];
        }
        DisplayName = words;
    }

    public UserAction(ICommand command)
    {
        Type = UserActionType.CommandExecuted;
        DisplayName = command.DisplayName;
    }

    public UserAction(string displayName)
    {
        Type = UserActionType.Other;
        DisplayName = displayName;
    }

    public UserActionType Type { get; }

    public string DisplayName { get; }
}
