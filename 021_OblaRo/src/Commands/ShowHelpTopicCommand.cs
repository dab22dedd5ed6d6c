using OblaRo.Services;
using OblaRo.Threading;
using System.Threading.Tasks;

namespace OblaRo.Commands;

/// <summary>
/// This class describes the necessary information to open an OblaRo help topic from within OblaRo.
/// </summary>
public class ShowHelpTopicCommandParameter : IShowHelpTopicCommandParameter
{
    /// <summary>
    /// Gets or sets the help topic to open.
    /// </summary>
    public HelpTopic Topic { get; set; }
}

/// <summary>
/// This command opens an OblaRo help topic in the web browser.
/// </summary>
[ServiceRegistration(CreationPolicy.Singleton, typeof(IShowHelpTopicCommand))]
public class ShowHelpTopicCommand : Command<object>, IShowHelpTopicCommand
{
    /// <summary>
    /// Initializes a new instance of the <see cref="ShowHelpTopicCommand"/> class.
    /// </summary>
    /// <param name="help"></param>
    /// <param name="commandContext"></param>
    public ShowHelpTopicCommand(IHelpDirectory help, ICommandContext commandContext) : base(commandContext)
    {
        Help = help;

        // Configure this command.
        DisplayName = "Show Help Topic";

        ExecutionRequires.ValidLicense = false;
    }

    /// <inheritdoc />
    protected override bool CanExecuteOverride(object param)
    {
        // A null parameter can never run. Any other object that is not a topic maps to
        // HelpTopic.None and runs only if the directory has that topic.
        if (param == null)
            return false;

        // Accepts either a parameter object or a bare HelpTopic.
        var topic = (param is IShowHelpTopicCommandParameter p
            ? p.Topic
            : param is HelpTopic h ? h
            : HelpTopic.None);

        return Help.HasTopic(topic);
    }

    /// <inheritdoc />
    protected override async Task<CommandResult> ExecuteOverride(object param, IExecutionStatus status)
    {
        // A null or unrecognized parameter maps to HelpTopic.None.
        var topic = (param is ShowHelpTopicCommandParameter p
            ? p.Topic
            : param is HelpTopic h ? h
            : HelpTopic.None);

        var uri = Help.GetTopicUri(topic);

        // A blank URI ends as Cancelled without opening the browser.
        if (string.IsNullOrWhiteSpace(uri))
            return CommandResult.Cancelled;

        // The result of the browser command becomes this command's result.
        return await CommandContext.CommandManager.Commands.OpenInBrowser.Execute(uri);
    }

    /// <summary>
    /// Gets the documentation manager.
    /// </summary>
    protected IHelpDirectory Help { get; }
}
