/*
 * Moves to the previous saved-annotation child under the current L2 media, wrapping around at the
 * start. If the active record is an L2 media with children, it jumps to the last child. If the
 * active record is an L3 media, its siblings are loaded and the one before it is chosen, falling
 * back to the last. With the Obsidian feature on, the active record is looked up asynchronously
 * through the repository.
 */
using Autofac;

using OblaRo.Collections;
using OblaRo.Data;
using OblaRo.Drawing;
using OblaRo.Extensions;
using OblaRo.Models;
using OblaRo.Services;
using OblaRo.Threading;
using OblaRo.ViewModels.Presentation;

namespace OblaRo.Commands.Presentation;

/// <summary>
/// Shows the previous <see cref="IL2Media"/> section child.
/// </summary>
[ServiceRegistration(CreationPolicy.Singleton, typeof(IShowPreviousTreatmentCommand))]
public class ShowPreviousTreatmentCommand : PresentationViewModelCommandBase, IShowPreviousTreatmentCommand
{
	public ShowPreviousTreatmentCommand(ICommandContext commandContext) : base(commandContext)
	{
		DisplayName = "Show Previous Saved Annotation";
		DisplayNameMultiLine = $"Show Previous{Str.Nl}Saved Annotation";
	}

	protected override bool CanExecuteOverride(IPresentationViewModel viewModel, ICaseContext caseContext)
	{
		if (Globals.HasFeature_Obsidian) {
			return PresentationCommandHelper.HasActivePaneMediaObsidian(viewModel)
				&& !viewModel!.HasDepositionContent;
		}
		var recordset = GetActiveMediaRecord(viewModel);
		IMediaRecord? record = recordset.MediaRecord;

		// Designations never enable this command.
		if (record is Designation)
			return false;

		if (record is IL2Media l2)
			return l2.ChildCount > 0;

		// For other records, the command needs an L3 ancestor whose parent has at least one child.
		return record?.FindL3Media()?.Parent?.ChildCount > 0;
	}

	protected override async Task<CommandResult> ExecuteOverride(IPresentationViewModel viewModel, ICaseContext caseContext, IExecutionStatus status)
	{
		IMediaRecord? record = Globals.HasFeature_Obsidian
			? (await GetActiveMediaRecordObsidian(viewModel, caseContext.Repository)).MediaRecord
			: GetActiveMediaRecord(viewModel).MediaRecord;

		IChildRecord? prev = null;
		if (record is IL2Media l2 && l2.ChildCount > 0) {
			// The parent and the L2 media are deep-cloned and re-linked, so the child read works
			// on copies instead of the records held by the view.
			IL1Media parent = (IL1Media)l2.Parent!.Clone(deepCopy: true);
			l2 = (IL2Media)l2.Clone(deepCopy: true);
			l2.Parent = parent;
			// The last child has index ChildCount - 1. For example, 4 children give index 3.
			prev = await caseContext.Repository.Read(r => l2.GetChildAt(l2.ChildCount - 1, r));
		} else {
			var l3 = record?.FindL3Media();
			// Load siblings, find prior child

			if (l3 != null) {
				l2 = (IL2Media)l3.Parent!.Clone(deepCopy: true);
				l2.Parent = (IL1Media)l3.Parent!.Parent!.Clone(deepCopy: true);
				// Loads the siblings into the cloned L2 so that Children and ChildCount reflect
				// the repository.
				await caseContext.Repository.Read(r => r.LoadChildren(l2.AsReadOnlyArrayOf(), token: default));

				if (l2.ChildCount == 1) {
					// With a single child, the previous one is the current L3 itself, so it is
					// shown again.
					prev = l3;
				} else {
					// For example, an L3 at index 0 of 3 gives pos -1, which wraps to index 2.
					int pos = l2.Children.ReadOnly.IndexOfEquivalent(l3) - 1;
					if (pos < 0)
						pos = l2.ChildCount - 1;

					prev = l2.Children[pos] as IChildRecord;
				}
			}
		}

		// A null or non-media result shows nothing, but the command still returns Completed.
		if (prev is IMediaRecord prevMedia) {
			CanvasChange showChange = await ShowMedia(prev as IMediaRecord, viewModel);
			viewModel.AddUndoAction(showChange, new UserAction("Show Previous Saved Annotation '" + prevMedia.Barcode + "'"));
		}
		return CommandResult.Completed;
	}
}
