/*
 * Starts presenting a script without its linked media, either from a selected script or from a
 * selected scene's parent script positioned at that scene. CanExecuteOverride first requires the
 * ordinary Publish command to be executable. It then needs exactly one selected script, or at
 * least one scene whose attachment is a Designation. ExecuteOverride resolves the target script
 * and scene index. With the Obsidian feature it composes a playlist with authored links
 * suppressed; otherwise it shows the script through PresentationContent and records an undo
 * action.
 */
using OblaRo.Collections;
using OblaRo.Data;
using OblaRo.Drawing;
using OblaRo.Graphics.Composition;
using OblaRo.Models;
using OblaRo.Presentation.Composition;
using OblaRo.Services;
using OblaRo.Threading;
using OblaRo.ViewModels.Presentation;
using System.Linq;
using System.Threading.Tasks;

namespace OblaRo.Commands.Presentation
{
	[ServiceRegistration(CreationPolicy.Singleton, typeof(IPublishWithoutLinkedMediaCommand))]
	public class PublishWithoutLinkedMediaCommand : RecordCommandBase<IPublishCommandParameter>, IPublishWithoutLinkedMediaCommand
	{
		public PublishWithoutLinkedMediaCommand(ICommandContext commandContext) : base(commandContext)
		{
			DisplayName = "Publish without Linked Media";
			DisplayNameMultiLine = "Publish without Linked Media";
			Category = CommandCategory.Presentation;
			InvalidatesWhen.PresentationModeChanged = true;
		}

		protected override bool CanExecuteOverride(IPublishCommandParameter param, ICaseContext caseContext)
		{
			IPresentationCommands commands = CommandContext.CommandManager.Commands.Presentation;
			if (!commands.Publish.CanExecute(param)) return false;

			IReadOnlyArray<IScriptRecord> scriptsToPublish = GetRecords<IScriptRecord>(param, true);
			// One script is enough; with zero or several scripts, the command stays available only
			// if some scene carries a Designation attachment.
			if (scriptsToPublish.Count == 1) return true;
			
			IReadOnlyArray<ISceneRecord> scenesToPublish = GetRecords<ISceneRecord>(param, true).Where(r => r.Attachment is Designation).ToReadOnly();
			return scenesToPublish.Count > 0;
		}

		protected async override Task<CommandResult> ExecuteOverride(IPublishCommandParameter param, 
			ICaseContext caseContext, 
			IExecutionStatus status)
		{
			IPresentationContext prez = CommandContext.NavigationService.Presentation;

			// Publishing is refused while already presenting on air.
			if (prez.IsPresentingOnAir) return CommandResult.Cancelled;
			
			IReadOnlyArray<IMediaRecord?> records = GetRecords<IMediaRecord?>(param);
			// Scripts take priority over scenes: with both a scene and a script selected, the
			// script is used and the scene is ignored.
			IMediaRecord? firstMedia = (IMediaRecord?)records.OfType<IScriptRecord?>().FirstOrDefault() 
				?? records.OfType<ISceneRecord?>().FirstOrDefault();
			// A scene is published through its parent script, so a scene without a parent leaves
			// toScript null and the command cancels.
			IScriptRecord? toScript =  firstMedia as IScriptRecord ?? (firstMedia as ISceneRecord)?.Parent;
			if (firstMedia is null || toScript is null || !await prez.CanPublish(firstMedia)) return CommandResult.Cancelled;

			// Stays 0 for a script; for a scene it becomes that scene's position among its
			// parent's children, read through the repository.
			int sceneIndex = 0;
			if (firstMedia is ISceneRecord scene)
			{
				sceneIndex = await caseContext.Repository.Read((r) => scene.GetChildIndex(r));
			}

			prez.HistoryIndex = -1;

			if (Globals.HasFeature_Obsidian)
			{
				// The same options object goes to both composition and StartPresentationPlaylist,
				// so both see the suppressed links.
				PlaylistComposeOptions options = new() { SuppressAuthoredLinks = true };
				Playlist playlist = await prez.Composer.ComposePlaylist(toScript, caseContext.Repository, options);
				prez.StartPresentationPlaylist(playlist, toScript, sceneIndex, options);
				await prez.StartPresenting(false);
				return CommandResult.Completed;
			}

			CanvasChange showScriptChange = await prez.PresentationContent.ShowScript(toScript, sceneIndex, true);
			// For a barcode of A12 this reads "Publish 'A12' without Linked Media".
			string actionName = $"Publish '{firstMedia.Barcode}' without Linked Media";

			//Add Script-Only publish to "last published" tracking via undo service
			prez.AddUndoAction(showScriptChange, new UserAction(actionName));

			await prez.StartPresenting(false);
			return CommandResult.Completed;
		}
	}
}
