using System.Linq;
using System.Threading.Tasks;
using OblaRo.Commands;
using OblaRo.Models;
using OblaRo.Services;
using OblaRo.ViewModels.Designations;

namespace OblaRo.Commands;

public class ShowTranscriptSyncherCommandParameter : RecordCommandParameter, IShowTranscriptSyncherViewCommandParameter
{ 
    /// <summary>
    /// Only the RecordParameter mode makes the command depend on the records it was given.
    /// </summary>
    public TranscriptSyncherInput InputMode { get; set; } // Tells the VM whether or not we're loading input the "automatic" way
}

[ServiceRegistration(new[] { typeof(IShowTranscriptSyncherViewCommand) }, CreationPolicy.Singleton)]
public class ShowTranscriptSyncherViewCommand : RecordCommandBase<IShowTranscriptSyncherViewCommandParameter>, IShowTranscriptSyncherViewCommand
{
    private readonly Func<ICaseContext, ITranscriptSyncherViewModel> _syncherFactory;

    public ShowTranscriptSyncherViewCommand(Func<ICaseContext, ITranscriptSyncherViewModel> syncherFactory, ICommandContext commandContext) : base(commandContext)
    {
        DisplayName = "Show Transcript Sync Utility";
        _syncherFactory = syncherFactory;
    }

    // The pattern also matches a null parameter, so a null parameter always allows running.
    protected override bool CanExecuteOverride(IShowTranscriptSyncherViewCommandParameter parameter, ICaseContext caseContext)
    {
        // If we're not being passed records from some external source, we can assume that if we can't
        // find designation scripts to load here then there's nothing to load at all.
        if (parameter is not { InputMode: TranscriptSyncherInput.RecordParameter })
        {
            return true;
        }

        return GetRecords<DesignationScript>(parameter, true).Any();
    }

    protected override async Task<CommandResult> ExecuteOverride(IShowTranscriptSyncherViewCommandParameter parameter, ICaseContext caseContext, IExecutionStatus status)
    {
        var vm = _syncherFactory(caseContext);

        // Show is started but not awaited yet, so the delay below overlaps with the view opening.
        var showTask = CommandContext.NavigationService.Show(vm);

        // Uses the same records check as CanExecuteOverride. Instructions are suppressed only when
        // given designation scripts are present.
        if (parameter?.InputMode == TranscriptSyncherInput.RecordParameter && GetRecords<DesignationScript>(parameter, true).Any())
        {
            vm.SuppressInstructions = true;

            await Task.Delay(1000); // Give the tree time to come into existence and settle down before we start looking at it...
        }

        // Awaited last, so the command completes only once the view is shown, whether or not the
        // delay ran.
        await showTask;

        return CommandResult.Completed;
    }
}
