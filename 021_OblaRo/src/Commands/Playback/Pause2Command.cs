/*
 * Alternate Pause command with no playback logic of its own. Both its enable check and its
 * execution are forwarded to the Presentation Pause command on the shared command manager, so it
 * is enabled and acts exactly as that command does.
 */
using OblaRo.Data;
using OblaRo.Graphics.Composition;
using OblaRo.Graphics.Interaction;
using OblaRo.Threading;
using OblaRo.ViewModels;

namespace OblaRo.Commands.Playback;

[ServiceRegistration(CreationPolicy.Singleton, typeof(IPause2Command))]
public class Pause2Command : MediaPlaybackCommandBase, IPause2Command
{
    #region Constructor

    public Pause2Command(ICommandContext commandContext)
        : base(commandContext)
    {
        this.DisplayName = "Pause (Alternate)";
    }

    #endregion

    #region Methods

    protected override bool CanExecuteOverride(ICanvasViewModel? viewModel)
    {
        return this.CommandContext.CommandManager.Commands.Presentation.Pause.CanExecute(viewModel);
    }

    /// <summary>
    /// The execution status is not passed on. The delegated command's task is returned unchanged.
    /// </summary>
    protected override Task<CommandResult> ExecuteOverride(ICanvasViewModel? viewModel, IExecutionStatus status)
    {
        return this.CommandContext.CommandManager.Commands.Presentation.Pause.Execute(viewModel);
    }

    #endregion
}
