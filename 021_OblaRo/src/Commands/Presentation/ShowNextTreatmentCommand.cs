using System;
using System.Threading.Tasks;
using OblaRo.Collections;
using OblaRo.Data;
using OblaRo.Extensions;
using OblaRo.Models;
using OblaRo.Services;
using OblaRo.Threading;
using OblaRo.ViewModels;
using OblaRo.ViewModels.Presentation;

namespace OblaRo.Commands.Presentation;

/// <summary>
/// A command that shows the next saved annotation of the active media.
/// </summary>
[ServiceRegistration(CreationPolicy.Singleton, typeof(IShowNextTreatmentCommand))]
public class ShowNextTreatmentCommand : PresentationViewModelCommandBase, IShowNextTreatmentCommand
{
    // ---------------------------------------------------------------------------------
    #region Constructors
    // ---------------------------------------------------------------------------------


    /// <summary>
    /// Initializes a new instance of the <see cref="ShowNextTreatmentCommand"/> class.
    /// </summary>
    /// <param name="commandContext">The <see cref="ICommandContext"/> to be injected.</param>
    public ShowNextTreatmentCommand(ICommandContext commandContext)
        : base(commandContext)
    {
        DisplayName = "Show Next Saved Annotation";
        DisplayNameMultiLine = $"Show Next{Str.Nl}Saved Annotation";
    }


    // ---------------------------------------------------------------------------------
    #endregion
    // ---------------------------------------------------------------------------------
    #region Methods
    // ---------------------------------------------------------------------------------


    /// <summary>
    /// Determines whether this instance can execute.
    /// </summary>
    /// <param name="viewModel">The <see cref="IPresentationViewModel"/>.</param>
    /// <param name="caseContext">The <see cref="CaseContext"/>.</param>
    /// <returns>
    /// <c>true</c> if this instance can execute; otherwise, <c>false</c>.
    /// </returns>
    protected override bool CanExecuteOverride(
        IPresentationViewModel viewModel,
        ICaseContext caseContext)
    {
        // On the Obsidian path any active pane media enables the command unless it is deposition
        // content; child counts are not checked here.
        if (Globals.HasFeature_Obsidian)
        {
            return PresentationCommandHelper.HasActivePaneMediaObsidian(viewModel)
                ? !viewModel!.HasDepositionContent
                : false;
        }

        var mrSet = GetActiveMediaRecord(viewModel);
        var mr = mrSet.MediaRecord;
        // Designations never offer saved annotations.
        if (mr is Designation)
        {
            return false;
        }

        // An L2 record is enabled when it has at least one child, and Execute then shows its first
        // child.
        if (mr is IL2Media l2)
        {
            return l2.ChildCount > 0;
        }

        // Any other record must sit under an L3 whose parent has children.
        var l3 = mr?.FindL3Media();
        return l3?.Parent?.ChildCount > 0;
    }


    /// <summary>
    /// Executes the command against the specified view model.
    /// </summary>
    /// <param name="viewModel">The presentation view model.</param>
    /// <param name="caseContext">A case context from which models can be read.</param>
    /// <param name="status">
    /// A status object which can be updated to report progress.
    /// </param>
    /// <returns>
    /// A <see cref="Task" /> which can be awaited until execution completes.
    /// </returns>
    protected override async Task<CommandResult> ExecuteOverride(
        IPresentationViewModel viewModel,
        ICaseContext caseContext,
        IExecutionStatus status)
    {
        var mr = (Globals.HasFeature_Obsidian
            ? (await GetActiveMediaRecordObsidian(viewModel, caseContext.Repository)).MediaRecord
            : GetActiveMediaRecord(viewModel).MediaRecord);

        IChildRecord? record = null;

        if (mr is IL2Media l2 && l2.ChildCount > 0)
        {
            // Work on clones of the L2 and its L1 parent, with the cloned L2 linked to the cloned
            // L1, so the records passed to the repository are not the instances held by the view
            // model.
            var l1 = (IL1Media)l2.Parent!.Clone();
            l2 = (IL2Media)l2.Clone();
            l2.Parent = l1;

            record = await caseContext.Repository.Read(r => l2.GetChildAt(0, r));
        }
        else
        {
            if (mr?.FindL3Media() is { } l3)
            {
                // Same clone-and-relink step, one level up from the L3. Children are loaded into
                // the clone before the index lookup.
                l2 = (IL2Media)l3.Parent.Clone();
                l2.Parent = (IL1Media)l3.Parent.Parent!.Clone();

                await caseContext.Repository.Read(r => r.LoadChildren(ReadOnlyArray.AsReadOnlyArrayOf(l2)));
                // With only one sibling the current annotation is shown again.
                if (l3.Parent?.ChildCount == 1)
                {
                    record = l3;
                }
                else
                {
                    var currentIndex = l2.Children.ReadOnly.IndexOfEquivalent(l3);
                    // Wraps around: with 3 children, index 2 goes to 0. If the current L3 is not
                    // found, -1 + 1 gives 0, so the first child is shown.
                    currentIndex = (currentIndex + 1) >= l2.ChildCount ? 0 : currentIndex + 1;
                    record = l2.Children[currentIndex] as IChildRecord;
                }
            }
        }

        // A null or non-media record shows nothing, yet the result is still Completed.
        if (record is IMediaRecord nextMedia)
        {
            var change = await ShowMedia(record as IMediaRecord, viewModel);
            viewModel?.AddUndoAction(change, new UserAction($"Show Next Saved Annotation '{nextMedia.Barcode}'"));
        }

        return CommandResult.Completed;
    }


    // ---------------------------------------------------------------------------------
    #endregion
}
