/*
 * Saves the current tune position in the last-focused designation editor, then moves tuning on to
 * the next target. When tuning a clip start, it moves to the first link. When tuning a link start,
 * it moves to the link after the one being tuned. In either case, tuning stops when nothing
 * follows. When tuning a clip stop, it selects the next scene and switches tuning back to start
 * mode only if that selection succeeds.
 */
using OblaRo.ViewModels;
using OblaRo.ViewModels.Designations;

namespace OblaRo.Commands.Designations;

[ServiceRegistration(CreationPolicy.Singleton, typeof(ISaveTunePositionAndSelectNextCommand))]
public class SaveTunePositionAndSelectNextCommand : Command, ISaveTunePositionAndSelectNextCommand
{
    public SaveTunePositionAndSelectNextCommand(ICommandContext commandContext) : base(commandContext)
    {
        DisplayName          = "Save Tune Position and Select Next";
        DisplayNameMultiLine = $"Save Tune Position{Str.Nl}and Select Next";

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
        // Repeats the CanExecuteOverride condition, so execution cancels on its own when clip
        // tuning is unavailable.
        if (!vm.TuningModel.CanTuneClip)
        {
            return CommandResult.Cancelled;
        }

        bool? saved = await vm.SaveTunePosition();
        // Only an explicit false cancels. A null result is treated like true, and the advance
        // below still runs.
        if (saved == false)
        {
            return CommandResult.Cancelled;
        }

        IReadOnlyArray<ILinkViewModel> links = vm.Links.ReadOnly;
        if (vm.TuningModel.IsTuningClipStart)
        {
            if (links.Count > 0)
            {
                await vm.TuneLink(links[0]);
            }
            else
            {
                await vm.TuningModel.TrySetMode(TuningMode.Stop);
            }
            return CommandResult.Completed;
        }
        else if (vm.TuningModel.IsTuningLinkStart)
        {
            int index = IndexOfTuningLink(links);
            // Example: with three links and the second one tuning, index is 1 and links[2] is
            // tuned next. If the third is tuning, or none is found (-1), tuning stops.
            if (index >= 0 && index < links.Count - 1)
            {
                await vm.TuneLink(links[index + 1]);
            }
            else
            {
                await vm.TuningModel.TrySetMode(TuningMode.Stop);
            }
            return CommandResult.Completed;
        }
        else
        {
            // A state that is neither a clip start, a link start nor a clip stop completes with no
            // change. Start mode is set only when SelectNextScene returns true.
            bool select = vm.TuningModel.IsTuningClipStop;
            if (select)
            {
                select = await vm.SelectNextScene();
            }
            if (select)
            {
                await vm.TuningModel.TrySetMode(TuningMode.Start);
            }
            return CommandResult.Completed;
        }
    }

    /// <summary>
    /// Returns the position of the first link whose IsTuning is set, or -1 when no link is tuning.
    /// </summary>
    private static int IndexOfTuningLink(IReadOnlyArray<ILinkViewModel> links)
    {
        for (int i = 0; i < links.Count; i++)
        {
            if (links[i].IsTuning)
            {
                return i;
            }
        }
        return -1;
    }
}
