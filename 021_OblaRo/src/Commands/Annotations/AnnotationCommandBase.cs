using OblaRo.Commands.Presentation;
namespace OblaRo.Commands.Annotations;

using OblaRo.Graphics;
using OblaRo.Graphics.Composition;
using OblaRo.Presentation;
using OblaRo.Presentation.Composition;
using OblaRo.Presentation.Commands;
using OblaRo.ViewModels.Presentation;
using OblaRo.ViewModels;

public abstract class AnnotationCommandBase : PresentationViewModelCommandBase {
	protected AnnotationCommandBase(ICommandContext commandContext)
		: base(commandContext) { }

	// The visual the author last hovered OR clicked on the canvas, resolved
	// through the shared `ContextualTarget.ResolveForCommand` path.
	// Returns `null` when there is no content host.
	protected static Visual? GetContextualVisual(IPresentationViewModel? viewModel) {
		var contentHost = viewModel?.ContentHost;
		if (contentHost is null) {
			return null;
		}
		return ContextualTarget.ResolveForCommand(contentHost.State, viewModel!.ContextualVisualId);
	}

	// True when the visual is a top-level annotation OR one of its
	// labelled parts.
	protected static bool IsAnnotationOrPart(Visual? visual)
		=> visual!.IsAnnotation() || visual!.IsAnnotationPart();

	protected static bool HasErasableContextualTarget(IPresentationViewModel viewModel)
		=> GetContextualVisual(viewModel) is { } v && IsAnnotationOrPart(v);

	// Obsidian gate for annotation commands. Requires the base gate and
	// media content: there must be a frame to host an annotation in the
	// first place.
	protected bool CanExecuteObsidian(IPresentationViewModel? viewModel, ICaseContext? caseContext)
		=> base.CanExecuteOverride(viewModel, caseContext)
		&& viewModel!.ContentHost.State!.Composition!.Root!.FindFirstVisual(v => v.IsMedia()) is not null;

	// True when the hover is an authored Annotation — not a callout
	// popup, marker, or any other wired child.
	protected static bool HasContextualAnnotation(IPresentationViewModel? viewModel)
		=> GetContextualVisual(viewModel) is { } v && v.IsAnnotation();

	// Obsidian gate for the Arrange Backward / Forward / To Back / To Front
	// commands. Only annotations and callout popups can be arranged.
	protected static bool CanArrangeObsidian(IPresentationViewModel? viewModel)
		=> GetContextualVisual(viewModel) is { } v && IsArrangeable(v);

	private static bool IsArrangeable(Visual visual)
		=> visual.IsAnnotation() || visual.IsCalloutPopup();

	// Obsidian implementation of Arrange Backward / Forward / To Back /
	// To Front. Dispatches `ArrangeVisualCommand` keyed to the hover-
	// resolved arrangeable (annotation or callout popup). Returns
	// Cancelled when the hover is not arrangeable or the composer
	// rejects the command.
	protected Task<CommandResult> ArrangeObsidian(IPresentationViewModel viewModel, ArrangeDirection direction) {
		var target = GetContextualVisual(viewModel);
		// The hover is resolved again here rather than trusting the earlier CanExecute result.
		if (target is null || !IsArrangeable(target)) {
			return Task.FromResult(CommandResult.Cancelled);
		}

		var contentHost = viewModel.ContentHost;
		// The pre-change composition is kept because the undo action restores it.
		var beforeComposition = contentHost.State!.Composition!;

		var command = new ArrangeVisualCommand(target.Id, direction);
		// On rejection nothing is attached or recorded, so the canvas and undo history stay
		// unchanged.
		if (!viewModel.ViewModelContext.Composer.TryApply(beforeComposition, command, out var afterComposition)) {
			return Task.FromResult(CommandResult.Cancelled);
		}

		contentHost.Attach(afterComposition!, AttachMode.PreserveClocks);

		viewModel.AddUndoAction(beforeComposition, afterComposition!, contentHost, this);
		return Task.FromResult(CommandResult.Completed);
	}

	// Obsidian implementation of Duplicate Annotation. Resolves the
	// hovered annotation's parent and dispatches an `AddVisualCommand`
	// that appends a clone of the annotation under it, with the clone's
	// geometry and clipping mask offset along (+X, +Y) so the author
	// immediately sees the new annotation against the source.
	protected Task<CommandResult> DuplicateObsidian(IPresentationViewModel viewModel) {
		var hovered = GetContextualVisual(viewModel);
		if (hovered is null || !hovered.IsAnnotation()) {
			return Task.FromResult(CommandResult.Cancelled);
		}

		var contentHost = viewModel.ContentHost;
		var state = contentHost.State!;
		var beforeComposition = state.Composition!;
		// The parent is the visual listing the hovered id among its direct children; a hovered
		// root has none and cancels.
		var parent = beforeComposition.Root!.FindFirstVisual(v => v.Children.Any(c => c.Id == hovered.Id));
		if (parent is null) {
			return Task.FromResult(CommandResult.Cancelled);
		}

		// Derive the clone offset from the parent's current render: a small
		// fraction of the shorter edge of its hit geometry bounds. When no
		// render is available the fixed default is used.
		const float cloneOffsetFractionOfMinEdge = 0.025f;
		// Example: hit bounds of 800 x 600 give 600 * 0.025 = 15 on each axis; without a usable
		// render the offset stays 20.
		float cloneOffset = 20f;
		var contextualRender = state.Frame.GetRender(parent.Id, out var hasRender);
		if (hasRender
			&& contextualRender.HitGeometry is not Geometry.Empty
			&& !contextualRender.HitGeometry.Bounds.IsEmpty) {
			var renderExtent = contextualRender.HitGeometry.Bounds;
			cloneOffset = MathF.Min(renderExtent.Width, renderExtent.Height) * cloneOffsetFractionOfMinEdge;
		}

		// The offset is baked into the clone's geometry and clipping mask.
		var cloneOffsetMatrix = new Spatial.ScaleTranslateMatrix(new Spatial.Vector(1.0f), new Spatial.Vector(cloneOffset, cloneOffset));
		var cloneBuilder = VisualBuilder.FromVisual(hovered, generateNewIds: true);
		cloneBuilder.Geometry = cloneBuilder.Geometry.Transform(cloneOffsetMatrix);
		// The mask moves with the geometry so the clip stays aligned with the shifted shape.
		cloneBuilder.ClippingMask = cloneBuilder.ClippingMask.Transform(cloneOffsetMatrix);
		var clonedVisual = cloneBuilder.Build();

		var commandDescription = new AddVisualCommand(clonedVisual, parent.Id);
		if (!viewModel.ViewModelContext.Composer.TryApply(beforeComposition!, commandDescription, out var afterComposition)) {
			return Task.FromResult(CommandResult.Cancelled);
		}

		contentHost.Attach(afterComposition!, AttachMode.PreserveClocks);

		// The undo label uses the key's second segment when present and falls back to "Duplicate
		// Annotation".
		var actionKind = hovered.Key.TryGetValueAt(1, out var label) ? label : "Annotation";
		viewModel.AddUndoAction(beforeComposition!, afterComposition!, contentHost, new UserAction($"Duplicate {actionKind}"));
		return Task.FromResult(CommandResult.Completed);
	}
}
