/*
 * Jumps playback back by AppSettings.Audiovisuals.StepLarge, counted from the current position.
 * Both the availability test and the seek branch on Globals.HasFeature_Obsidian: ObsidianPlayback
 * is used when the flag is set, and the content timeline otherwise.
 */
using OblaRo.ViewModels;
using OblaRo.ViewModels.Designations;

namespace OblaRo.Commands.Playback;


[ServiceRegistration(CreationPolicy.Singleton, typeof(IStepBackwardLargeCommand))]
public class StepBackwardLargeCommand : MediaPlaybackCommandBase, IStepBackwardLargeCommand
{
    public StepBackwardLargeCommand(ICommandContext commandContext) : base(commandContext)
    {
        DisplayName = "Step Backward a Few Seconds";
        DisplayNameMultiLine = $"Step Backward{Str.Nl}a Few Seconds";
    }
    
    protected override bool CanExecuteOverride(ICanvasViewModel viewModel)
    {
        Guard.IsNotNull(viewModel);
        // Disabled when there is no media, and while a designation editor is playing its preview.
        // A null view model makes the Guard throw instead of disabling the command.
        if (Globals.HasFeature_Obsidian ? !ObsidianPlayback.HasMedia(viewModel) : !viewModel.IsMediaLoaded)
            return false;
        if (viewModel is IDesignationEditorViewModel { IsPlayingPreview: true } )
            return false;
        return true;
    }
    
    protected override async Task<CommandResult> ExecuteOverride(ICanvasViewModel viewModel, IExecutionStatus status)
    {
        Guard.IsNotNull(viewModel);
        var stepVal = CommandContext.AppSettings.Audiovisuals.StepLarge;
        if (Globals.HasFeature_Obsidian)
        {
            // Negating the step moves the position backward; with the Current origin the offset
            // counts from the present position.
            ObsidianPlayback.SeekRelative(viewModel, -stepVal);
            return CommandResult.Completed;
        }
        await viewModel.Content.Timeline.Seek(-stepVal, OblaRo.Drawing.Animation.TimelineSeekOrigin.Current);
        return CommandResult.Completed;
    }
}
