/*
 * Moves every active split-screen pane back one L2 media record at once. The result is shown as a
 * single split-screen change with one undo entry. Availability needs a split container and at
 * least one pane whose L2 media has DisplayOrder above 1. With the Obsidian feature on,
 * L2MediaNavigation handles both the check and the execution instead.
 */
using System.Collections.Generic;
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
/// Shows the previous <see cref="IL2Media"/> in all split-screen panes that support navigation.
/// </summary>
[ServiceRegistration(CreationPolicy.Singleton, typeof(IShowPreviousL2MediaInAllPanesCommand))]
public class ShowPreviousL2MediaInAllPanesCommand : PresentationViewModelCommandBase, IShowPreviousL2MediaInAllPanesCommand
{
	public ShowPreviousL2MediaInAllPanesCommand(ICommandContext commandContext) : base(commandContext)
	{
		DisplayName = "Show Previous in All Panes";
		DropsRepeatsWhileExecutingFor = L2MediaNavigation.RepeatDropWindow;
		DisplayNameMultiLine = $"Show Previous{Str.Nl}in All Panes";
	}

	protected override bool CanExecuteOverride(IPresentationViewModel viewModel, ICaseContext caseContext)
	{
		if (Globals.HasFeature_Obsidian)
			return L2MediaNavigation.CanExecuteAllPanesObsidian(viewModel, next: false);

		MediaContainer? container = viewModel?.Content.MediaContainer;
		if (container is null)
			return false;

		// Only if the container is split.
		if (container.SplitScreenMode == SplitScreenMode.NotSplit) return false;
		foreach (MediaPane pane in container.ActivePanes) {
			// Panes with no active media, or whose media has no L2 ancestor, are skipped by the
			// null-propagating comparison.
			if (pane.ActiveMedia?.RecordSet.MediaRecord?.FindL2Media()?.DisplayOrder > 1)
				return true;
		}

		return false;
	}

	protected override async Task<CommandResult> ExecuteOverride(IPresentationViewModel viewModel, ICaseContext caseContext, IExecutionStatus status)
	{
		// A null view model is rejected before either path runs.
		Guard.IsNotNull(viewModel);
		if (Globals.HasFeature_Obsidian)
			return await L2MediaNavigation.ExecuteAllPanesObsidian(viewModel, caseContext, next: false, this);

		SplitScreenMode splitScreenMode = viewModel.Content.MediaContainer.SplitScreenMode;
		if (splitScreenMode == SplitScreenMode.NotSplit) return CommandResult.Cancelled;

		IReadOnlyArray<MediaPane> panes = viewModel.Content.MediaContainer.ActivePanes;

		// Records are collected in pane order for ShowMediaSplitScreen. A pane with no active
		// media adds nothing, so the list can be shorter than the pane array.
		var records = new List<IMediaRecord>();
		bool advanced = false;
		foreach (MediaPane pane in panes) {
			IMediaRecord? record = pane.ActiveMedia?.RecordSet.MediaRecord;
			// Panes with media but without L2 media keep their current record.
			if (record?.FindL2Media() is not { } l2) {
				if (record is not null) records.Add(record);
				continue;
			}
			IChildRecord? previous = await caseContext.Repository.Read(r => l2.GetPreviousSibling(r));
			// When there is no previous sibling, or it is not media, the pane keeps its current
			// record but still counts as advanced.
			records.Add(previous as IMediaRecord ?? record);
			advanced = true;
		}

		// Cancelled only when no pane had L2 media at all.
		if (!advanced) return CommandResult.Cancelled;
		CanvasChange change = await viewModel.Content.ShowMediaSplitScreen(records.AsReadOnlyArray(), splitScreenMode);

		viewModel.AddUndoAction(change, this);
		return CommandResult.Completed;
	}
}
