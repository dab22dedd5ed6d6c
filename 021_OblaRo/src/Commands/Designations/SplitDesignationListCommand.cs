/*
 * Splits one designation script into several parts through the transcript toolkit, after the user
 * confirms settings in a dialog. Execution resolves the selected record, or its attachment, as a
 * DesignationScript and creates a split view model for the case. Once the dialog returns Yes, it
 * reads the chosen split method, name format and beginning media id from that view model. The
 * split runs in a read-write repository context, which is committed on success and disposed by the
 * finally block whether or not the split throws.
 */
using OblaRo.ViewModels.Designations;

namespace OblaRo.Commands.Designations;

[ServiceRegistration(CreationPolicy.Singleton, typeof(ISplitDesignationListCommand))]
public class SplitDesignationListCommand : CaseScopedCommand<IRecordCommandParameter>, ISplitDesignationListCommand
{
    private readonly Func<ICaseContext, ISplitDesignationListViewModel> _splitModelFactory;

    public SplitDesignationListCommand(
        Func<ICaseContext, ISplitDesignationListViewModel> splitModelFactory,
        ITranscriptToolkit transcriptToolkit,
        ICommandContext commandContext) : base(commandContext)
    {
        TranscriptToolkit = transcriptToolkit;
        _splitModelFactory = splitModelFactory;

        DisplayName = "Split Designation List";

        Category = CommandCategory.Designations;
        Priority = 1;

        IsLongRunning = true;
    }

    private ITranscriptToolkit TranscriptToolkit { get; }

    protected override bool CanExecuteOverride(IRecordCommandParameter param, ICaseContext caseContext)
    {
        // The null-conditional chain makes a null parameter or a null record list compare as not
        // one, so exactly one selected record is required.
        if (param?.Records?.Count != 1)
        {
            return false;
        }

        IRecord? record = param.Records
            .OfType<IRecord>()
            .Select(r => Record.GetAttachmentOrSelf(r, false))
            .FirstOrDefault();

        // Yields false for a record that is not a DesignationScript or for a script with no
        // children, because the nullable comparison fails in both cases.
        return (record as DesignationScript)?.ChildCount > 0;
    }

    protected override async Task<CommandResult> ExecuteOverride(IRecordCommandParameter param, ICaseContext caseContext, IExecutionStatus status)
    {
        IReadOnlyArray<DesignationScript> records = GetRecords<DesignationScript>(param, getAttachmentsIfPossible: true);

        if (records.Count != 1)
        {
            return CommandResult.Cancelled;
        }

        ISplitDesignationListViewModel vm = _splitModelFactory(caseContext);
        vm.Source = records[0];

        // Any dialog result other than Yes, including No or a closed dialog, cancels before the
        // repository is opened.
        if (await vm.ShowDialog() != DialogResult.Yes)
        {
            return CommandResult.Cancelled;
        }

        ScriptSplitMethod method = vm.SplitMethod;
        string            format = vm.NameFormat;
        string            id     = vm.BeginMediaId;

        IRepositoryReadWriteContext repo = await caseContext.Repository.OpenReadWrite();

        try
        {
            // If SplitScript or CommitChanges throws, the exception propagates and nothing is
            // committed, but the context is still disposed.
            await TranscriptToolkit.SplitScript(records[0], method, id, format, repo, status);
            await repo.CommitChanges();
            return CommandResult.Completed;
        }
        finally
        {
            repo?.Dispose();
        }
    }
}
