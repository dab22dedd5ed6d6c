/*
 * Steps back one scene using the first route that applies: the Obsidian scene playlist, a previous
 * scrolling-text group, or the active script canvas.
 */
using System.Collections.Generic;
using Autofac;

using OblaRo.Collections;
using OblaRo.Data;
using OblaRo.Drawing;
using OblaRo.Drawing.Animation;
using OblaRo.Extensions;
using OblaRo.Models;
using OblaRo.Presentation.Composition;
using OblaRo.Services;
using OblaRo.Threading;
using OblaRo.Transcripts;
using OblaRo.ViewModels.Presentation;

namespace OblaRo.Commands.Presentation;

/// <summary>
/// Shows the previous <see cref="IChildRecord"/>.
/// </summary>
[ServiceRegistration(CreationPolicy.Singleton, typeof(IShowPreviousSceneCommand))]
public class ShowPreviousSceneCommand : PresentationViewModelCommandBase, IShowPreviousSceneCommand
{
	public ShowPreviousSceneCommand(ITranscriptToolkit transcriptToolkit, ICommandContext commandContext) : base(commandContext)
	{
		DisplayName = "Show Previous Scene";
		TranscriptToolkit = transcriptToolkit;
	}

	private ITranscriptToolkit TranscriptToolkit { get; }

	protected override bool CanExecuteOverride(IPresentationViewModel viewModel, ICaseContext caseContext)
	{
		if (Globals.HasFeature_Obsidian) {
			var host = viewModel?.ContentHost;
			// Requires a content host that has a scene playlist.
			return host is not null && CommandContext.NavigationService.Presentation.HasScenePlaylist(host);
		}
		// Any script canvas enables the command, even at the first scene, because execution then
		// restarts the current scene.
		if (viewModel?.Content.ActiveCanvas is ScriptCanvas)
			return true;

		if (TryGetScrollingTextScenes(viewModel, out _, out _, out ISceneRecord? previousScene, out _) && previousScene is not null) {
			return true;
		}

		return false;
	}

	protected override async Task<CommandResult> ExecuteOverride(IPresentationViewModel viewModel, ICaseContext caseContext, IExecutionStatus status)
	{
		if (Globals.HasFeature_Obsidian) {
			var host = viewModel?.ContentHost;
			// If TryMoveScene reports no move, the command returns Cancelled.
			return host is not null && CommandContext.NavigationService.Presentation.TryMoveScene(host, next: false)
				? CommandResult.Completed
				: CommandResult.Cancelled;
		}
		if (TryGetScrollingTextScenes(viewModel, out _, out _, out ISceneRecord? previousScene, out _) && previousScene is not null) {
			System.Collections.Generic.List<ISceneRecord> group = await caseContext.Repository.Read(r => previousScene.GetAutoAdvanceGroup(r));
			await PublishScrollingText(group);
			return CommandResult.Completed;
		}
		// Execution checks scrolling text before the script canvas, the reverse of the order in
		// the availability check.
		if (viewModel?.Content.ActiveCanvas is not ScriptCanvas canvas)
			return CommandResult.Cancelled;

		CanvasChange change = await canvas.ShowPreviousSceneOrRestartCurrent();
		// The label reads CurrentScene after the move, so it names the scene now shown. A null
		// scene leaves the quotes empty.
		viewModel.AddUndoAction(change, new UserAction("Show Previous '" + canvas.CurrentScene?.Record.Barcode + "'"));
		return CommandResult.Completed;
	}
}
