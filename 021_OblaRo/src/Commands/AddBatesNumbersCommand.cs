using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Humanizer;
using OblaRo.Collections;
using OblaRo.Data;
using OblaRo.Extensions;
using OblaRo.Messaging;
using OblaRo.Models;
using OblaRo.Services;
using OblaRo.Threading;
using OblaRo.ViewModels;

namespace OblaRo.Commands;
/// <summary>
/// Command to add Bates numbers to records.
/// </summary>
[ServiceRegistration(CreationPolicy.Singleton, typeof(IAddBatesNumbersCommand))]
public class AddBatesNumbersCommand : RecordCommandBase<IRecordCommandParameter>, IAddBatesNumbersCommand
{
  private readonly Func<IAddBatesNumbersViewModel> _addBatesModelFactory;

  public AddBatesNumbersCommand(Func<IAddBatesNumbersViewModel> addBatesModelFactory, IBatesNumberingService batesService, ICommandContext commandContext) : base(commandContext)
  {
    BatesService = batesService;
    DisplayName = "Add Bates Numbers";
    SearchHints = "stamp, page numbering, document ids";
    _addBatesModelFactory = addBatesModelFactory;
    IsLongRunning = true;
  }

  private IBatesNumberingService BatesService { get; }

  protected override async Task<CommandResult> ExecuteOverride(IRecordCommandParameter parameter, ICaseContext caseContext, IExecutionStatus status)
  {
    var records = GetRecords<ICaseRecord>(parameter);
    var recordsToBates = new List<ICaseRecord>();

    using (var repo = await caseContext.Repository.OpenRead())
    {
      // L1 children are loaded here because the loop below reads l1.Children without a repository.
      await repo.LoadChildren(records.ToReadOnlyWhereOfType<IL1Media>(), status.CancellationToken);
    }

    foreach (var record in records)
    {
      // Records matching no case, such as a notebook without children, are left out of the dialog.
      switch (record)
      {
        // folders are only kept when they have children
        case Notebook { HasChildren: true } notebook:
          recordsToBates.Add(notebook);
          break;
        // L2 media is stamped directly
        case IL2Media:
          recordsToBates.Add(record);
          break;
        // L1 media contributes its children
        case IL1Media l1:
          {
            recordsToBates.AddRange(l1.Children.Cast<ICaseRecord>());
            break;
          }
      }
    }

    var vm = _addBatesModelFactory();
    // The dialog sees the flattened list: notebooks, L2 media, and the children of selected L1
    // media.
    vm.Records = recordsToBates.ToReadOnly();

    // launch the dialog and if dialog not confiremd we're out of here
    if (await vm.ShowDialog() != DialogResult.Yes)
      return CommandResult.Cancelled;

    // This stays empty when the branch below finds no L2 media. The count check then ends the
    // command as Cancelled.
    IReadOnlyArray<BatesNumberAssignment> assignments = ReadOnlyArray<BatesNumberAssignment>.Empty;
    var skipExisting = vm.SkipExistingBatesNumbers;
    var startingBates = vm.FirstBatesNumber;

    // if we're assigning bates numbering to all of them, this quite simple
    if (vm.AssignTo == AssignBatesNumbersTo.SelectedRecords)
    {
      var allL2 = new List<IL2Media>();

      // Numbering order follows the order of this list. Each notebook's media are inserted where
      // the notebook stands.
      foreach (var record in (IEnumerable<ICaseRecord>)recordsToBates)
      {
        switch (record)
        {
          // this is the simplest case, L2 and above is bate-stamped directly 
          case IL2Media l2:
            allL2.Add(l2);
            break;
          case Notebook nb:
            // A notebook is expanded to the L2 media beneath it inside a repository read.
            await caseContext.Repository.Read(r => FindL2Media(nb, r, allL2));
            break;
        }
      }

      // now that we've gathered the L2 and we know whether to skip, we can calculate the (complete and skip logic-applied) assignments
      assignments = BatesService.GetConsecutiveAssignments(allL2.ToReadOnly(), startingBates, skipExisting);
    }
    // assign to first selected item and optionally all others in the case
    else
    {
      // first item to receive bates numbering will be the first L2 selected
      if (recordsToBates.OfType<IL2Media>().FirstOrDefault() is { } first)
      {
        // The first selected L2 gets the starting number unchanged.
        var assignment = new BatesNumberAssignment(first, startingBates);

        // increment to the next bates number, we can assume that a valid Bates number was passed since the VM checks this
        BatesService.Increment(startingBates);

        // if we're stamping to all after, only stamp to all records in the same L1, otherwise assign to descendants
        var l1Folder = vm.AssignTo == AssignBatesNumbersTo.FirstRecordAndAllAfter;
        // True limits stamping to records in the same L1. False stamps the descendants of the
        // first record instead.
        assignments = await BatesService.GetSubsequentAssignments(new[] { assignment }.AsReadOnlyArray(), assignToEndOfParents: !l1Folder, l1Folder, skipExisting, status);
        // The seed assignment is put at the head so it is applied along with the rest.
        assignments = assignments.Prepend(assignment).ToReadOnly();
      }
    }

    // With nothing to assign, the command returns before any conflict dialog or write.
    if (assignments.Count == 0)
      return CommandResult.Cancelled;

    // confirm the assignments 
    if (vm.WarnIfConflicts)
    {
      // Conflicts are only looked up when the user asked to be warned.
      var conflicts = await BatesService.GetConflictingAssignments(assignments, status);

      if (conflicts.Count > 0)
      {
        var alertVm = CommandContext.NavigationService.CreateMessageDialog();

        // these are the old bates numbers that will be clobbered
        var existing = conflicts.SelectDistinctToArray(x => x.BatesNumber, StringComparer.OrdinalIgnoreCase).AsReadOnlyArray();

        // The distinct old numbers, compared case-insensitively, are what the dialog lists as
        // being overwritten.
        BatesService.PrepareConflictDialog(alertVm, existing);

        // cancel the operation if conflicts and they don't press "Yes"
        if (await alertVm.ShowDialog() != DialogResult.Yes)
          return CommandResult.Cancelled;
      }
    }

    status.Message = "Assigning Bates Numbers...";

    // This runs only after the settings dialog and any conflict dialog were both confirmed with
    // Yes.
    await BatesService.Assign(assignments, status);

    // notify the user that we added the new bates numbers
    CommandContext.Messenger.Notify($"Updated {"item".ToQuantity(assignments.Count)}.");

    return CommandResult.Completed;
  }

  /// <summary>
  /// This appends depth-first in child order, so nested folders are numbered where they appear
  /// among their siblings.
  /// </summary>
  private static async Task FindL2Media(Notebook n, IRepositoryReadContext repo, List<IL2Media> media)
  {
    // hot path if no children
    if (!n.HasChildren)
      return;

    var children = await n.GetChildren(repo);

    foreach (var child in children)
    {
      switch (Record.GetAttachmentOrSelf(child))
      {
        case IL2Media l2:
          media.Add(l2);
          break;
        case IL1Media l1:
          // An L1 contributes its children in place of itself.
          media.AddRange(await l1.GetChildren(repo));
          break;
        case Notebook nb:
          // super defensive will never recurse infinite because case has a finite
          // tree (meaning it must be finitely deep) an infinite loop should not occur -
          // will only recurse maximum depth

          // need to call attached here in case a folder has an attachment
          await FindL2Media(nb, repo, media);
          break;
      }
    }
  }
}
