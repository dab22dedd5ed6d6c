/*
 * Plays the tune position of the designation editor that last had focus. Availability looks only
 * at the hotkey-focused view model, while execution resolves the last-focused editor on its own
 * and cancels when none is found or its media is not loaded.
 */
using OblaRo.ViewModels.Designations;

namespace OblaRo.Commands.Designations;

[ServiceRegistration(CreationPolicy.Singleton, typeof(IPreviewTunePositionCommand))]
public class PreviewTunePositionCommand : Command, IPreviewTunePositionCommand
{
    public PreviewTunePositionCommand(ICommandContext commandContext) : base(commandContext)
    {
        DisplayName = "Preview Tune Position";

        Category = CommandCategory.Designations;
        Priority = 1;
    }

    protected override bool CanExecuteOverride()
    {
        return CommandContext.NavigationService.HotkeyFocusedViewModel
                is IDesignationEditorViewModel;
    }

    protected override async Task<CommandResult> ExecuteOverride(IExecutionStatus status)
    {
        IDesignationEditorViewModel? vm;
        // The lookup here is not the one CanExecuteOverride uses, so execution makes its own
        // checks and does not rely on the availability result.
        if (!CommandContext.NavigationService.TryGetLastFocused(out vm) || !vm.IsMediaLoaded)
        {
            return CommandResult.Cancelled;
        }

        await vm.PlayTunePosition();
        return CommandResult.Completed;
    }
}
