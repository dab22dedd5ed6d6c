/*
 * Alternate Play command that forwards its enable check and execution to the Presentation Play
 * command on the shared command manager. Its enabled state always follows that command.
 */
using OblaRo.Data;
using OblaRo.Graphics.Composition;
using OblaRo.Graphics.Interaction;
using OblaRo.Threading;
using OblaRo.ViewModels;

namespace OblaRo.Commands.Playback;

[ServiceRegistration(CreationPolicy.Singleton, typeof(IPlay2Command))]
public class Play2Command : MediaPlaybackCommandBase, IPlay2Command
{
    #region Constructor

    public Play2Command(ICommandContext commandContext)
        : base(commandContext)
    {
        this.DisplayName = "Play (Alternate)";
        // Given the same priority of 1 as the primary Play command.
        this.Priority = 1;
    }

    #endregion

    #region Methods

    protected override bool CanExecuteOverride(ICanvasViewModel? viewModel)
    {
        return this.CommandContext.CommandManager.Commands.Presentation.Play.CanExecute(viewModel);
    }

    /// <summary>
    /// The execution status is not used. The delegated command's task is returned unchanged.
    /// </summary>
    protected override Task<CommandResult> ExecuteOverride(ICanvasViewModel? viewModel, IExecutionStatus status)
    {
        return this.CommandContext.CommandManager.Commands.Presentation.Play.Execute(viewModel);
    }

    #endregion
}
