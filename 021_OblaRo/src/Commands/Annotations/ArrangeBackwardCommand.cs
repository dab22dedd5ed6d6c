/*
 * Four singleton commands that change an annotation's stacking order: Send Backward, Bring
 * Forward, Send To Back and Bring To Front. Each one checks `Globals.HasFeature_Obsidian` in both
 * its enable check and its execution. When the flag is set, it uses the base class's
 * hover-resolved `CanArrangeObsidian` and `ArrangeObsidian` with its own `ArrangeDirection`.
 * Otherwise it works on the first item of the view model's `ContextualContent.ReadOnly`, which
 * must be an `ICanvasDrawing`. It calls that drawing's reorder method and hands the returned
 * canvas change, together with the command itself, to `AddUndoAction`.
 */
namespace OblaRo.Commands.Annotations;

using OblaRo.Drawing;
using OblaRo.Presentation;
using OblaRo.Presentation.Commands;
using OblaRo.ViewModels.Presentation;

/// <summary>
/// Registered as a singleton for its interface, so the view model is passed into each call and is
/// not kept in a field.
/// </summary>
[ServiceRegistration(CreationPolicy.Singleton, typeof(IArrangeBackwardCommand))]
public class ArrangeBackwardCommand : AnnotationCommandBase, IArrangeBackwardCommand {

	public ArrangeBackwardCommand(ICommandContext commandContext)
		:base(commandContext) {
		DisplayName = "Send Backward";
		Category = CommandCategory.Annotation;
	}

	/// <summary>
	/// With the flag set, a null view model gives false, because the contextual visual resolves to
	/// null. Without the flag, the first contextual item must be a drawing that reports
	/// `CanArrangeBackward`.
	/// </summary>
	protected override bool CanExecuteOverride(IPresentationViewModel? viewModel, ICaseContext? caseContext)
		=>Globals.HasFeature_Obsidian
			? CanArrangeObsidian(viewModel)
			: (viewModel?.ContextualContent.ReadOnly.FirstOrDefault() is ICanvasDrawing drawing && drawing.CanArrangeBackward);

	protected override Task<CommandResult> ExecuteOverride(IPresentationViewModel? viewModel, ICaseContext? caseContext, IExecutionStatus status) {
		if (Globals.HasFeature_Obsidian) {
			// A null view model is turned into Cancelled here, because `ArrangeObsidian` takes a
			// non-nullable view model and reads its `ContentHost`.
			return viewModel is not null
				? ArrangeObsidian(viewModel, ArrangeDirection.Backward)
				: Task.FromResult(CommandResult.Cancelled);
		}

		else {
			// Execution repeats the type test instead of relying on an earlier enable check. If
			// there is no drawing, the command cancels and adds no undo entry.
			if (viewModel?.ContextualContent.ReadOnly.FirstOrDefault() is not ICanvasDrawing drawing) {
				return Task.FromResult(CommandResult.Cancelled);
			}

			// The change returned by `SendBackward` is what makes the step undoable.
			var canvasChange = drawing.SendBackward();
			viewModel.AddUndoAction(canvasChange, this);
			return Task.FromResult(CommandResult.Completed);
		}
	}
}

[ServiceRegistration(CreationPolicy.Singleton, typeof(IArrangeForwardCommand))]
public class ArrangeForwardCommand : AnnotationCommandBase, IArrangeForwardCommand {

	public ArrangeForwardCommand(ICommandContext commandContext)
		: base(commandContext) {
		DisplayName = "Bring Forward";
		Category = CommandCategory.Annotation;
	}

	protected override bool CanExecuteOverride(IPresentationViewModel? viewModel, ICaseContext? caseContext)
		=>Globals.HasFeature_Obsidian
			? CanArrangeObsidian(viewModel)
			: (viewModel?.ContextualContent.ReadOnly.FirstOrDefault() is ICanvasDrawing drawing && drawing.CanArrangeForward);

	protected override Task<CommandResult> ExecuteOverride(IPresentationViewModel? viewModel, ICaseContext? caseContext, IExecutionStatus status) {
		if (Globals.HasFeature_Obsidian) {
			return viewModel is not null
				? ArrangeObsidian(viewModel, ArrangeDirection.Forward)
				: Task.FromResult(CommandResult.Cancelled);
		}

		else {
			if (viewModel?.ContextualContent.ReadOnly.FirstOrDefault() is not ICanvasDrawing drawing) {
				return Task.FromResult(CommandResult.Cancelled);
			}

			var canvasChange = drawing.BringForward();
			viewModel.AddUndoAction(canvasChange, this);
			return Task.FromResult(CommandResult.Completed);
		}
	}
}

[ServiceRegistration(CreationPolicy.Singleton, typeof(IArrangeToBackCommand))]
public class ArrangeToBackCommand : AnnotationCommandBase, IArrangeToBackCommand {

	public ArrangeToBackCommand(ICommandContext commandContext)
		: base(commandContext) {
		DisplayName = "Send To Back";
		Category = CommandCategory.Annotation;
	}

	/// <summary>
	/// Uses the same `CanArrangeBackward` gate as Send Backward, so To Back is enabled exactly when
	/// a single step back is.
	/// </summary>
	protected override bool CanExecuteOverride(IPresentationViewModel? viewModel, ICaseContext? caseContext)
		=> Globals.HasFeature_Obsidian
			? CanArrangeObsidian(viewModel)
			: (viewModel?.ContextualContent.ReadOnly.FirstOrDefault() is ICanvasDrawing drawing && drawing.CanArrangeBackward);

	protected override Task<CommandResult> ExecuteOverride(IPresentationViewModel? viewModel, ICaseContext? caseContext, IExecutionStatus status) {
		if (Globals.HasFeature_Obsidian) {
			return viewModel is not null
				? ArrangeObsidian(viewModel, ArrangeDirection.ToBack)
				: Task.FromResult(CommandResult.Cancelled);
		}

		else {
			if (viewModel?.ContextualContent.ReadOnly.FirstOrDefault() is not ICanvasDrawing drawing) {
				return Task.FromResult(CommandResult.Cancelled);
			}

			// `toBack: true` turns the one-step `SendBackward` into a move to the bottom of the
			// order.
			var canvasChange = drawing.SendBackward(toBack: true);
			viewModel.AddUndoAction(canvasChange, this);
			return Task.FromResult(CommandResult.Completed);
		}
	}
}

[ServiceRegistration(CreationPolicy.Singleton, typeof(IArrangeToFrontCommand))]
public class ArrangeToFrontCommand : AnnotationCommandBase, IArrangeToFrontCommand {

	public ArrangeToFrontCommand(ICommandContext commandContext)
		: base(commandContext) {
		DisplayName = "Bring To Front";
		Category = CommandCategory.Annotation;
	}

	/// <summary>
	/// Shares the `CanArrangeForward` gate with Bring Forward.
	/// </summary>
	protected override bool CanExecuteOverride(IPresentationViewModel? viewModel, ICaseContext? caseContext)
		=> Globals.HasFeature_Obsidian
			? CanArrangeObsidian(viewModel)
			: (viewModel?.ContextualContent.ReadOnly.FirstOrDefault() is ICanvasDrawing drawing && drawing.CanArrangeForward);

	protected override Task<CommandResult> ExecuteOverride(IPresentationViewModel? viewModel, ICaseContext? caseContext, IExecutionStatus status) {
		if (Globals.HasFeature_Obsidian) {
			return viewModel is not null
				? ArrangeObsidian(viewModel, ArrangeDirection.ToFront)
				: Task.FromResult(CommandResult.Cancelled);
		}

		else {
			if (viewModel?.ContextualContent.ReadOnly.FirstOrDefault() is not ICanvasDrawing drawing) {
				return Task.FromResult(CommandResult.Cancelled);
			}

			// `toFront: true` makes `BringForward` move the drawing to the top instead of one step
			// up.
			var canvasChange = drawing.BringForward(toFront: true);
			viewModel.AddUndoAction(canvasChange, this);
			return Task.FromResult(CommandResult.Completed);
		}
	}
}
