/*
 * Pauses a canvas's playback. With the Obsidian feature on, it pauses the content host's playback
 * controller directly; otherwise it awaits the content's PauseAll.
 */
using OblaRo.Data;
using OblaRo.Graphics.Composition;
using OblaRo.Graphics.Interaction;
using OblaRo.Threading;
using OblaRo.ViewModels;

namespace OblaRo.Commands.Playback;

[ServiceRegistration(CreationPolicy.Singleton, typeof(IPauseCommand))]
public class PauseCommand : MediaPlaybackCommandBase, IPauseCommand
{
    #region Constructor

    public PauseCommand(ICommandContext commandContext)
        : base(commandContext)
    {
        this.DisplayName = "Pause";
    }

    #endregion

    #region Methods

    protected override bool CanExecuteOverride(ICanvasViewModel? viewModel)
    {
        // Always enabled, even with no viewmodel. Execution then reports Cancelled instead.
        return true;
    }

    protected override async Task<CommandResult> ExecuteOverride(ICanvasViewModel? viewModel, IExecutionStatus status)
    {
        if (viewModel is null)
        {
            return CommandResult.Cancelled;
        }

        if (Globals.HasFeature_Obsidian)
        {
            // Called on the controller synchronously rather than through a posted PauseMessage, so
            // Completed is returned at once.
            viewModel.ContentHost.Playback.Pause();
            return CommandResult.Completed;
        }

        await viewModel.Content.PauseAll();
        return CommandResult.Completed;
    }

    #endregion
}
