/*
 * A command in the Annotation category that restores the presentation tool settings to their
 * defaults.
 */
namespace OblaRo.Commands.Annotations;

[Service<IResetToolSettingsCommand>(CreationPolicy.Singleton)]
public class ResetToolSettingsCommand : Command, IResetToolSettingsCommand
{
    public ResetToolSettingsCommand(ICommandContext commandContext) : base(commandContext)
    {
        Category = CommandCategory.Annotation;
        DisplayName = "Reset Tool Settings";
    }

    /// <summary>
    /// It derives from Command rather than PresentationCommandBase, so this override receives no
    /// case context, only the execution status.
    /// </summary>
    protected override Task<CommandResult> ExecuteOverride(IExecutionStatus status)
    {
        CommandContext.AppSettings.Presentation.ToolSettings.SetDefaults();
        return Task.FromResult(CommandResult.Completed);
    }
}
