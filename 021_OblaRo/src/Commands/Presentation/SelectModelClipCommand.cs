/*
 * Changes which animation a shown 3D model scene plays, or shows it static, as an undoable action.
 * The command resolves the model in the active pane and compares the chosen clip with the scene's
 * stored selection, completing early when nothing would change. Redo and undo both go through
 * SaveAndRecompose, which holds the case, writes the selection into the scene's attributes, saves
 * the scene and attaches a freshly composed result to the content host. The undo action is
 * registered first, and then redo runs once to apply the change.
 */
using OblaRo.Data;
using OblaRo.Graphics.Composition;
using OblaRo.Logging;
using OblaRo.Messaging;
using OblaRo.Models;
using OblaRo.Presentation.Composition;
using OblaRo.Services;
using OblaRo.ViewModels;
using OblaRo.ViewModels.Presentation;

namespace OblaRo.Commands.Presentation;

using OblaRo.Threading;
using System.Threading.Tasks;

[ServiceRegistration(CreationPolicy.Singleton, typeof(ISelectModelClipCommand))]
public class SelectModelClipCommand
    : PresentationCommandBase<ModelClipItem>, ISelectModelClipCommand
{
    public SelectModelClipCommand(ICommandContext commandContext) : base(commandContext)
    {
        DisplayName = "Select Animation";
    }

	/// <summary>
	/// Enabled only when the clip's owner is a presentation view model with a content host;
	/// ExecuteOverride checks the same condition again and cancels if it fails.
	/// </summary>
	protected override bool CanExecuteOverride(
		ModelClipItem parameter,
		ICaseContext caseContext)
        => parameter?.Owner is IPresentationViewModel vm
	        && vm.ContentHost != null
	        && base.CanExecuteOverride(parameter, caseContext);

	protected override async Task<CommandResult> ExecuteOverride(
		ModelClipItem item,
		ICaseContext caseContext,
		IExecutionStatus status)
	{
		if (item?.Owner is not IPresentationViewModel viewModel || viewModel.ContentHost is not { } host)
			return CommandResult.Cancelled;

		var state = host.State;

        // Resolve the model actually being shown. A saved model view is a
        // treatment over the model, so it is refused rather than rewritten.
        var record = await PresentationSceneReader.ResolvePaneRecord(
	        state.Composition,
	        PresentationSceneReader.GetActivePaneIndex(state),
	        caseContext.Repository);

        if (record is ModelTreatment)
        {
	        CommandContext.Messenger.Notify(
		        "A saved model view is static; show the model itself to choose an animation.");
            return CommandResult.Cancelled;
        }

        if (record is not ModelScene scene)
        {
	        CommandContext.Messenger.Notify("No 3D model is shown.");
            return CommandResult.Cancelled;
        }

        var attributes = scene.GetAttributes();
        // A negative stored index means the model is static; undo maps it back to null.
        var oldIndex = attributes.AnimationIndex;
        var oldDuration = attributes.AnimationDuration;

        // A null item index stands for static and is compared as -1. For example, choosing static
        // while -1 is stored completes with no undo entry, while the same index with a different
        // duration still goes ahead.
        var newIndex = item.AnimationIndex;
        var newDuration = item.Duration;

        // Nothing to change (same animation, or static onto static).
        if ((newIndex ?? -1) == oldIndex && (newIndex is null || newDuration == oldDuration))
            return CommandResult.Completed;

        // A file that lists no animations is given the ones probed for the
        // canvas along with the choice.
        var probedClips = attributes.Clips.Count == 0 && item.Owner is ICanvasViewModel canvas
                ? canvas.ModelClips
                    .Where(c => c.AnimationIndex is not null)
                    .Select(c => new ModelAnimationClip
                    {
                        Index = c.AnimationIndex.Value,
                        Name = ClipName(c),
                        DurationSeconds = c.Duration.TotalSeconds
                    })
                    .ToList()
                : null;

        // Undo and redo both save the scene with a selection and show it again.
        Task RedoAsync() => SaveAndRecompose(viewModel, scene, newIndex, newDuration, probedClips);

        // Undo passes no clips, so only the index and duration are restored; any probed clips
        // written by redo stay in the attributes.
        Task UndoAsync() => SaveAndRecompose(
	        viewModel,
	        scene,
	        oldIndex >= 0 ? oldIndex : null,
	        oldDuration,
	        clips: null);

        // The entry is added to the undo service before RedoAsync applies the change for the first
        // time.
        viewModel.UndoService.AddAction(new UndoRedoDelegates(UndoAsync, RedoAsync, new UserAction(command: this)));
		await RedoAsync();

        // With no index the scene is reported static; otherwise playable clips read as playing,
        // and any other clip as the pose named by its label.
        CommandContext.Messenger.Notify(
	        newIndex is null
                ? $"{scene.GetLabel()} is shown static."
                : item.IsPlayable
                    ? $"{scene.GetLabel()} plays {item.Label}."
                    : $"{scene.GetLabel()} is shown at {item.Label}.");

		return CommandResult.Completed;
    }

    /// <summary>Bare animation name, descriptor omitted ("Idle (1.33s)" → "Idle").</summary>
	static string ClipName(ModelClipItem item)
	{
		// Cuts only when " (" occurs after the first character, so "Idle (1.33s)" gives "Idle",
		// while " (x)" or a label with no parenthesis is returned whole.
		var paren = item.Label.LastIndexOf(" (", StringComparison.Ordinal);
		return paren > 0 ? item.Label[..paren] : item.Label;
    }

    async Task SaveAndRecompose(
	    IPresentationViewModel viewModel,
	    ModelScene scene,
	    int? index,
	    TimeSpan duration,
	    List<ModelAnimationClip>? clips)
    {
	    // When the case cannot be held, nothing is saved; the held context is disposed at the end
	    // of the using block.
	    if (!CommandContext.Case.TryHold(out var caseContext))
		    return;

		using (caseContext)
		{
		    var attributes = scene.GetAttributes();
		    attributes.SelectClip(index, duration);
		    // Probed clips are applied only while the scene lists none, so an existing clip list
		    // is never replaced.
		    if (clips is { Count: > 0 } && attributes.Clips.Count == 0)
                // Carry the probed animations into the file with the selection.
                attributes.Clips = clips;

            await caseContext.Repository.Write(
		        w => w.Save(scene));

		    // Recompose and re-attach.
		    try
		    {
                // Composition failures are logged and swallowed, so the saved selection stays even
                // when the view is not refreshed.
                var composition = await viewModel.PresentationContext.Composer.Compose(
	                scene,
	                caseContext.Repository);

	            // An empty composition leaves the current content attached.
	            if (composition != Composition.Empty)
		            viewModel.ContentHost!.Attach(composition);
            }
		    catch (Exception ex)
            {
                Log.Warning(
	                "Failed to re-show the model with its selected animation.",
	                LogAspect.Presentation,
		            ex.ToString());
			}
		}
	}
}
