using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using OblaRo.Collections;
using OblaRo.Extensions;
using OblaRo.Models;
using OblaRo.Services;
using OblaRo.Threading;

namespace OblaRo.Commands;

/// <summary>
/// Unmarks script, story and note media as admitted.
/// </summary>
[ServiceRegistration(CreationPolicy.Singleton, typeof(IUnmarkMediaAsAdmittedCommand))]
public class UnmarkMediaAsAdmittedCommand : RecordCommandBase<IRecordCommandParameter>, IUnmarkMediaAsAdmittedCommand
{
    /// <summary>Initializes a new instance of the <see cref="UnmarkMediaAsAdmittedCommand" /> class.</summary>
    /// <param name="commandContext">The command context.</param>
    public UnmarkMediaAsAdmittedCommand(ICommandContext commandContext) : base(commandContext)
    {
        DisplayName = "Unmark as Admitted";
        IsLongRunning = true;
    }

    /// <inheritdoc />
    protected override async Task<CommandResult> ExecuteOverride(IRecordCommandParameter parameter, ICaseContext caseContext,
                                                                 IExecutionStatus status)
    {
        // Descendants are included so that a selected container contributes its contents.
        var records = GetRecords<ICaseRecord>(parameter, includeDescendants: true);
        var recordsToUnadmit = new List<IAdmittableRecord>();
        foreach (var record in records)
        {
            // A notebook without children is unmarked; one with children is skipped so only its contents are unmarked
            if (record is Notebook { HasChildren: true } or IScriptRecord or ISceneRecord or Link)
            {
                // Skip notebooks with children, scripts, scenes and links
                continue;
            }

            // Records that cannot carry an admitted mark are ignored.
            if (record is not (IAdmittableRecord admittable))
            {
                continue;
            }

            recordsToUnadmit.Add(admittable);
        }

        // The read repository serves only to load L1 children and is disposed before the write
        // repository opens.
        using (var repo = await caseContext.Repository.OpenRead(default))
        {
            var l1s = recordsToUnadmit.OfType<IL1Media>().ToReadOnly();
            if (l1s.Count > 0)
            {
                await repo.LoadChildren(l1s, status.CancellationToken);
                // Loaded children may already be in the list as selected descendants.
                var children = l1s.SelectMany(p => p.Children.ReadOnly).ToReadOnly<IAdmittableRecord>();
                recordsToUnadmit.AddRange(children);
            }
        }

        // Ensures each record is updated once even when it arrived both as a descendant and as an
        // L1 child.
        recordsToUnadmit.DedupeByEquivalence();

        foreach (var record in recordsToUnadmit)
        {
            // Clearing AdmittedOn is the unmark itself; it happens in memory and is persisted
            // below.
            record.AdmittedOn = null;
        }

        using (var repo = await caseContext.Repository.OpenReadWrite(default))
        {
            // All records go in one update and one commit; an empty list is still updated and
            // committed.
            await repo.Update(recordsToUnadmit.AsReadOnlyArray());
            await repo.CommitChanges();
        }

        return CommandResult.Completed;
    }
}
