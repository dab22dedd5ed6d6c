/*
 * Splits a presentation pane in two and, when possible, shows in the new pane the media record
 * hinted as next after the active pane. If no record resolves or that split fails, an empty split
 * of pane 0 is used instead. The result is attached to the host and recorded for undo.
 */
using OblaRo;
using OblaRo.Models;
using OblaRo.Presentation;
using OblaRo.Presentation.Commands;
using OblaRo.Presentation.Composition;
using OblaRo.Presentation.Interaction;
using OblaRo.Services;
using OblaRo.ViewModels;
using OblaRo.ViewModels.Presentation;
using OblaRo.Graphics;
using OblaRo.Graphics.Composition;

using System;
using System.Threading.Tasks;

namespace OblaRo.Commands.Presentation;

internal static class SplitWithNextPage
{
	/// <summary>
	/// A null view model gives false; otherwise the command is enabled only when the composition
	/// contains a media visual.
	/// </summary>
	internal static bool CanExecuteObsidian(IPresentationViewModel? viewModel)
		=> viewModel?.ContentHost.State.Composition.Root
			.FindFirstVisual(static v => v.IsMedia()) is not null;

	internal static async Task<CommandResult> ExecuteObsidian(
		IPresentationViewModel   viewModel,
		SplitterOrientation      orientation,
		ICaseContext             caseContext,
		ICommand                 command)
	{
		var host        = viewModel.ContentHost;
		var currentComp = host.State.Composition;
		var composer    = viewModel.ViewModelContext.Composer;

		int                activePane = PresentationSceneReader.GetActivePaneIndex(host.State);
		IMediaRecord? activeRecord = await PresentationSceneReader
			.ResolveRecord(PresentationSceneReader.FindNextHint(currentComp, activePane), caseContext.Repository);

		Composition? splitComp = null;

		// The split applies to the active pane; the fallback below splits pane 0 instead.
		if (activeRecord is not null &&
			composer.TryApply(currentComp,
				new SplitPanesCommand(orientation, 2, 20, null, activePane),
				out Composition splitWithNext))
		{
			splitComp = await composer.ComposeIntoPane(splitWithNext, 1, activeRecord, caseContext.Repository);
		}

		bool usedActiveContent = splitComp != null;

		// Fallback: empty split
		if (splitComp == null &&
			!composer.TryApply(currentComp, new SplitPanesCommand(orientation, 2, 20, null, 0), out splitComp))
			return CommandResult.Cancelled;

		host.Attach(splitComp, AttachMode.PreserveClocks);
		// Focus moves to the new pane only when it holds the resolved record.
		if (usedActiveContent)
			host.Post(new SetActivePaneMessage(1));

		// Both the previous and new compositions are passed so undo can swap between them.
		viewModel.AddUndoAction(currentComp, splitComp, host, command);

		return CommandResult.Completed;
	}
}
