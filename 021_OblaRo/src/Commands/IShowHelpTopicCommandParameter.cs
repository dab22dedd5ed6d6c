namespace OblaRo.Commands;

/// <summary>
/// Represents the necessary parameters to show a help topic.
/// </summary>
public interface IShowHelpTopicCommandParameter
{
    /// <summary>
    /// Gets the help topic.
    /// </summary>
    HelpTopic Topic { get; }
}
