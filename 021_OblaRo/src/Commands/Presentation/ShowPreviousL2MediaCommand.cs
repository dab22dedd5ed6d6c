/*
 * Steps the presentation back by one L2 media record, or back through scenes when scrolling text
 * or a script canvas calls for that. CanExecuteOverride and ExecuteOverride test the same branches
 * in the same order. First comes the Obsidian feature path, then a previous scrolling-text scene.
 * Next is a script canvas whose active scene is a media, timeline or designation scene. Last is
 * the previous sibling of the active L2 media.
 */
using Autofac;

using OblaRo.Collections;
using OblaRo.Data;
using OblaRo.Drawing;
using OblaRo.Drawing.Animation;
using OblaRo.Extensions;
using OblaRo.Media;
using OblaRo.Models;
using OblaRo.Services;
using OblaRo.Threading;
using OblaRo.Transcripts;
using OblaRo.ViewModels.Presentation;

namespace OblaRo.Commands.Presentation;

/// <summary>
/// Shows the previous <see cref="IL2Media"/>.
/// </summary>
[ServiceRegistration(CreationPolicy.Singleton, typeof(IShowPreviousL2MediaCommand))]
public class ShowPreviousL2MediaCommand : PresentationViewModelCommandBase, IShowPreviousL2MediaCommand
{
	public ShowPreviousL2MediaCommand(ITranscriptToolkit transcriptToolkit, ICommandContext commandContext) : base(commandContext)
	{
		DisplayName = "Show Previous";
		// Uses the same repeat window as ShowPreviousL2MediaInAllPanesCommand, so both navigation
		// commands treat rapid repeats the same way.
		DropsRepeatsWhileExecutingFor = L2MediaNavigation.RepeatDropWindow;
		TranscriptToolkit = transcriptToolkit;
	}

	private ITranscriptToolkit TranscriptToolkit { get; }

	protected override bool CanExecuteOverride(IPresentationViewModel viewModel, ICaseContext caseContext)
	{
		if (Globals.HasFeature_Obsidian) {
			// With the Obsidian feature on, the base check must also pass, and L2MediaNavigation
			// decides availability with next set to false.
			return base.CanExecuteOverride(viewModel, caseContext) && L2MediaNavigation.CanExecuteObsidian(viewModel, next: false);
		}
		// A previous scrolling-text scene takes priority over every media check below it.
		if (TryGetScrollingTextScenes(viewModel, out _, out _, out ISceneRecord? previousScene, out _) && previousScene is not null) {
			return true;
		}
		MediaRecordSet recordset = GetActiveMediaRecord(viewModel);
		IL2Media? record = recordset.MediaRecord.FindL2Media();

		if (recordset.SceneRecord is not null) {
			if (viewModel?.Content?.ActiveCanvas is IScriptCanvas) {
				IL2Media?    nextScript  = recordset.MediaRecord.FindL2Media();
				// A Page with DisplayOrder above 1 counts as having an earlier page. For example,
				// DisplayOrder 3 gives true, so a designation scene falls through to the L2 check
				// at the end.
				bool isNextScriptOrderNumber = nextScript is Page { DisplayOrder: > 1 };
				if (recordset.SceneRecord is MediaScene
					|| recordset.SceneRecord is TimelineScene
					|| recordset.SceneRecord is DesignationScene && !isNextScriptOrderNumber) {
					// Media and timeline scenes, and designation scenes on a first page, are
					// enabled only when the scene is not first. A scene with DisplayOrder 1 gives
					// false here.
					return recordset.SceneRecord.DisplayOrder > 1;
				}
			}
		}

		// FindL2Media is applied again to the found record, and the command is enabled only if its
		// DisplayOrder exceeds 1. A null anywhere makes the lifted comparison false.
		return record?.FindL2Media()?.DisplayOrder > 1;
	}

	protected override async Task<CommandResult> ExecuteOverride(IPresentationViewModel viewModel, ICaseContext caseContext, IExecutionStatus status)
	{
		if (Globals.HasFeature_Obsidian) {
			return viewModel is null
				? CommandResult.Cancelled
				: await L2MediaNavigation.ExecuteObsidian(viewModel, caseContext, next: false);
		}
		if (TryGetScrollingTextScenes(viewModel, out _, out _, out ISceneRecord? previousScene, out _) && previousScene is not null) {
			// The whole auto-advance group of the previous scene is read from the repository and
			// published together.
			System.Collections.Generic.List<ISceneRecord> group = await caseContext.Repository.Read(r => previousScene.GetAutoAdvanceGroup(r));
			await PublishScrollingText(group);
			return CommandResult.Completed;
		}
		MediaRecordSet recordset = GetActiveMediaRecord(viewModel);
		IL2Media? record = recordset.MediaRecord.FindL2Media();

		if (recordset.SceneRecord is not null) {
			if (viewModel?.Content?.ActiveCanvas is ScriptCanvas) {	//canvas where previous should go to the previous designation sceen and not media
				IL2Media? nextScript = recordset.MediaRecord.FindL2Media();
				// Unlike the availability check, this one asks the repository whether the page has
				// an earlier sibling instead of comparing DisplayOrder.
				bool isNextScriptOrderNumber = nextScript is Page page && await caseContext.Repository.Read(r => page.HasPreviousSibling(r));
				if (recordset.SceneRecord is MediaScene
					|| recordset.SceneRecord is TimelineScene
					|| recordset.SceneRecord is DesignationScene && !isNextScriptOrderNumber) {
					// Scene stepping is handed to the ShowPreviousScene command instead of
					// changing media here.
					await CommandContext.CommandManager.Commands.Presentation.ShowPreviousScene.Execute(viewModel);
					return CommandResult.Completed;
				}
			}
		}
		
		if (record?.FindL2Media() is { } l2) {
			// If the sibling is missing or is not an IMediaRecord, nothing is shown and no undo
			// entry is added, yet the result is still Completed.
			IChildRecord? prev = await caseContext.Repository.Read(r => l2.GetPreviousSibling(r));

			if (prev is IMediaRecord prevMedia) {
				CanvasChange showChange = await ShowMedia(prevMedia, viewModel);
				viewModel.AddUndoAction(showChange, new UserAction($"Show Previous {prevMedia.MediaType.GetLabel()} '{prevMedia.Barcode}'"));
			}
		}
		return CommandResult.Completed;
	}
}
