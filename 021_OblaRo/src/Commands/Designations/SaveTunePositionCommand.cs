/*
 * Saves the tune position of the last-focused designation editor when it can tune a clip, and
 * cancels otherwise. Availability and execution test the same condition.
 */
using OblaRo.ViewModels.Designations;

namespace OblaRo.Commands.Designations;

[ServiceRegistration(CreationPolicy.Singleton, typeof(ISaveTunePositionCommand))]
public class SaveTunePositionCommand : Command, ISaveTunePositionCommand
{
    public SaveTunePositionCommand(ICommandContext commandContext) : base(commandContext)
    {
        DisplayName = "Save Tune Position";

        Category = CommandCategory.Designations;
        Priority = 1;
    }

    protected override bool CanExecuteOverride()
    {
        return CommandContext.NavigationService.TryGetLastFocused(out IDesignationEditorViewModel? vm)
            && vm.TuningModel.CanTuneClip;
    }

    protected override async Task<CommandResult> ExecuteOverride(IExecutionStatus status)
    {
        IDesignationEditorViewModel? vm;
        if (!CommandContext.NavigationService.TryGetLastFocused(out vm))
        {
            return CommandResult.Cancelled;
        }
        if (!vm.TuningModel.CanTuneClip)
        {
            return CommandResult.Cancelled;
        }

        // The save result is discarded, so a false or null outcome still returns Completed. The
        // save-and-select-next command, by contrast, cancels on false.
        await vm.SaveTunePosition();
        return CommandResult.Completed;
    }
}
