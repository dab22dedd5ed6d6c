/*
 * Command that hides or shows the video in a designation scene. With `Globals.HasFeature_Obsidian`
 * set, both the enable check and the toggle go to `DesignationSceneToggles`. Otherwise the active
 * canvas must be an `IScriptCanvas` whose current scene is an `IDesignationAnimation`. The toggle
 * then returns a change, and that change is recorded as an undoable action that sets visibility
 * explicitly.
 */
using OblaRo.Commands.Presentation;
using OblaRo.ViewModels.Presentation;
namespace OblaRo.Commands.Designations;

using OblaRo.Presentation;

[ServiceRegistration(CreationPolicy.Singleton, typeof(IToggleVideoCommand))]
public class ToggleVideoCommand : PresentationViewModelCommandBase, IToggleVideoCommand {

	public ToggleVideoCommand(ICommandContext commandContext)
		: base(commandContext) {
		DisplayName = "Hide/Show Video";
		Category = CommandCategory.Designations;
		// These flags list the events that trigger a recheck of availability, since the enable
		// check depends on the active canvas and its scene.
		this.InvalidatesWhen.ActiveMediaChanged = true;
		this.InvalidatesWhen.RecordSelectionChanged = true;
		this.InvalidatesWhen.PlaybackStateChanged = true;
		this.InvalidatesWhen.PresentationModeChanged = true;
		this.Priority = 2;
	}

	protected override bool CanExecuteOverride(IPresentationViewModel? viewModel, ICaseContext? caseContext)
		=> Globals.HasFeature_Obsidian
			? DesignationSceneToggles.CanToggleVideo(viewModel)
			: viewModel?.ActiveCanvas is Drawing.Animation.IScriptCanvas animationCanvas && animationCanvas.CurrentScene is Drawing.Animation.IDesignationAnimation;

	protected override Task<CommandResult> ExecuteOverride(IPresentationViewModel? viewModel, ICaseContext? caseContext, IExecutionStatus status) {
		if (Globals.HasFeature_Obsidian) {
			return Task.FromResult(DesignationSceneToggles.ToggleVideo(viewModel));
		}
		else {
			var composer = viewModel?.ActiveCanvas;

			// Execution tests only the canvas type, not the scene type that the enable check
			// requires.
			if (composer is not Drawing.Animation.IScriptCanvas animationComposition) {
				return Task.FromResult(CommandResult.Cancelled);
			}

			var change = animationComposition.ToggleVideo();

			// A toggle that reports no change cancels, so no empty undo entry is recorded.
			if (!change.Changed) {
				return Task.FromResult(CommandResult.Cancelled);
			}

			// Undo and redo set the value explicitly instead of toggling again. For example, if
			// `PreviousValue` is false and `Value` is true, undo hides the video, redo shows it,
			// and the label is "Show Video".
			viewModel!.UndoService.AddAction(() => animationComposition.SetVideoVisibility(change.PreviousValue),
											 () => animationComposition.SetVideoVisibility(change.Value),
											 new UserAction(change.Value ? "Show Video" : "Hide Video"));

			viewModel!.RefreshContentInfo();

			return Task.FromResult(CommandResult.Completed);
		}
	}
}
