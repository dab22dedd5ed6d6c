/*
 * Starts playback for a canvas along one of two paths chosen by the Obsidian feature flag. The
 * Obsidian path checks and drives the content host's playback controller. The other path works on
 * the content's timeline and may first advance a script canvas whose scene has ended.
 */
using OblaRo.Data;
using OblaRo.Drawing;
using OblaRo.Drawing.Animation;
using OblaRo.Graphics.Composition;
using OblaRo.Graphics.Interaction;
using OblaRo.Threading;
using OblaRo.ViewModels;

namespace OblaRo.Commands.Playback;

[ServiceRegistration(CreationPolicy.Singleton, typeof(IPlayCommand))]
public class PlayCommand : MediaPlaybackCommandBase, IPlayCommand
{
    #region Constructor

    public PlayCommand(ICommandContext commandContext)
        : base(commandContext)
    {
        this.DisplayName = "Play";
        this.Priority = 1;
    }

    #endregion

    #region Methods

    protected override bool CanExecuteOverride(ICanvasViewModel? viewModel)
    {
        if (Globals.HasFeature_Obsidian)
        {
            // Observe the driving media (may be absent for a live presentation).
            var playback = viewModel?.ContentHost.Playback;
            // Enabled only while paused and not shuttling. IsMediaUnavailable is false when no
            // transport clock exists, so a presentation without media can still play. The
            // null-forgiving viewModel is reached only after playback proved it non-null.
            return playback is not null
                   && !playback.IsShuttling
                   && playback.PlaybackStatus.State == Graphics.Media.PlaybackState.Paused
                   && !ObsidianPlayback.IsMediaUnavailable(viewModel!);
        }

        if (viewModel is null)
        {
            return false;
        }

        // On this path Play is enabled exactly when the timeline cannot pause.
        return !viewModel.Content.Timeline.CanPause;
    }

    protected override async Task<CommandResult> ExecuteOverride(ICanvasViewModel? viewModel, IExecutionStatus status)
    {
        if (viewModel is null)
        {
            return CommandResult.Cancelled;
        }

        if (Globals.HasFeature_Obsidian)
        {
            viewModel.ContentHost.Playback.Play();
            return CommandResult.Completed;
        }

        var content = viewModel?.Content;
        if (content?.ActiveCanvas?.IsVisible == true)
        {
            // NOTE: this is a local / static presentation
            if (content.ActiveCanvas is ScriptCanvas cue && cue.IsSceneEnded)
            {
                // A None result means no next scene was shown, so playback is not started and the
                // command reports Cancelled.
                if (CanvasChange.None == await cue.ShowNextScene(false))
                {
                    return CommandResult.Cancelled;
                }
            }

            await content.PlayAll();
        }

        return CommandResult.Completed;
    }

    #endregion
}
