/*
 * Turns undo/redo callback pairs into entries on an undo service. Every overload, whether it takes
 * a command, an action type or a ready UserAction, ends in an UndoRedoDelegates handed to
 * IUndoService.AddAction. Canvas changes become closures that apply the change's initial or final
 * state to a content list captured at recording time, and nothing is recorded when there is
 * nothing to revert. The annotation and composition overloads build the change themselves. The
 * presentation-context and canvas-view-model variants differ only in where they take the undo
 * service and content from. Interaction commits may merge into the latest entry instead of adding
 * one.
 */
using OblaRo.Commands;
using OblaRo.Drawing;
using OblaRo.Drawing.Annotations;
using OblaRo.Graphics.Composition;
using OblaRo.Presentation.Interaction;
using OblaRo.ViewModels;
using OblaRo.ViewModels.Presentation;

namespace OblaRo.Services;

public static class UndoServiceExtensions
{
	public static void AddAction(this IUndoService u, Func<Task> undo, Func<Task> redo, ICommand command)
	{
		AddAction(u, undo, redo, new UserAction(command));
	}

	public static void AddAction(this IUndoService u, Action undo, Action redo, ICommand command)
	{
		AddAction(u, undo, redo, new UserAction(command));
	}

	public static void AddAction(this IUndoService u, Func<Task> undo, Func<Task> redo, UserActionType actionType)
	{
		AddAction(u, undo, redo, new UserAction(actionType));
	}

	public static void AddAction(this IUndoService u, Action undo, Action redo, UserActionType actionType)
	{
		AddAction(u, undo, redo, new UserAction(actionType));
	}

	/// <summary>
	/// Both the synchronous and asynchronous forms bundle the two delegates with the action label
	/// into one UndoRedoDelegates before passing it to the service.
	/// </summary>
	public static void AddAction(this IUndoService u, Action undo, Action redo, UserAction action)
	{
		var delegates = new UndoRedoDelegates(undo, redo, action);
		u.AddAction(delegates);
	}

	public static void AddAction(this IUndoService u, Func<Task> undo, Func<Task> redo, UserAction action)
	{
		var delegates = new UndoRedoDelegates(undo, redo, action);
		u.AddAction(delegates);
	}

	public static void AddAction(this IUndoService u, CanvasChange? changes, ICanvasList? content, UserAction action)
	{
		// Null or empty changes record nothing, so an operation that changed nothing never leaves
		// an entry the user would have to step through.
		if (changes?.HasChanges == true)
		{
			u.AddAction(() => changes.ApplyInitial(content), () => changes.ApplyFinal(content), action);
		}
	}

	public static void AddAction(this IUndoService u, Annotation addedAnnotation, ICanvasList content)
	{
		// Only an annotation that already has a parent is recorded, and that parent is the drawing
		// the change is built against. A detached annotation produces no entry.
		if (addedAnnotation.Parent is { } removedFrom)
		{
			var change = CanvasChange.Create(addedAnnotation, null, removedFrom);
			var action = new UserAction(UserActionType.AnnotationAdded, addedAnnotation.DisplayName);
			u.AddAction(() => change.ApplyInitial(content), () => change.ApplyFinal(content), action);
		}
	}

	public static void AddAction(this IUndoService u, Annotation removedAnnotation, AnnotatedDrawing removedFrom, ICanvasList content)
	{
		// Recording is skipped unless the drawing's Id is positive.
		if (removedFrom.Id > 0)
		{
			var change = CanvasChange.Create(null, removedAnnotation, removedFrom);
			var action = new UserAction(UserActionType.AnnotationRemoved, removedAnnotation.DisplayName);
			u.AddAction(() => change.ApplyInitial(content), () => change.ApplyFinal(content), action);
		}
	}

	public static void AddUndoAction(this IPresentationContext c, CanvasChange change, ICommand command)
	{
		AddAction(c.UndoService, change, c.PresentationContent, new UserAction(command));
	}

	public static void AddUndoAction(this IPresentationContext c, CanvasChange changes, UserAction action)
	{
		AddAction(c.UndoService, changes, c.PresentationContent, action);
	}

	public static void AddUndoAction(this IPresentationContext c, Composition detachedComposition, Composition attachedComposition
		, ICompositionHost host, ICommand command)
	{
		AddUndoAction(c, detachedComposition, attachedComposition, host, new UserAction(command));
	}

	public static void AddUndoAction(this IPresentationContext c, Composition detachedComposition, Composition attachedComposition
		, ICompositionHost host, UserAction action)
	{
		// Both directions are a single Attach call on the host: undo reattaches the detached
		// composition and redo reattaches the one that replaced it, so no canvas content is
		// involved.
		c.UndoService.AddAction(() => host.Attach(detachedComposition), () => host.Attach(attachedComposition), action);
	}

	public static void AddUndoAction(this ICanvasViewModel vm, CanvasChange change, ICommand command)
	{
		AddUndoAction(vm, change, new UserAction(command));
	}

	public static void AddUndoAction(this ICanvasViewModel vm, CanvasChange changes, UserAction action)
	{
		if (changes?.HasChanges == true)
		{
			// Content is read once, so both closures keep working on the list that was current
			// when the change was recorded, even if the view model's Content is later replaced.
			var content = vm.Content;
			vm.UndoService.AddAction(() => changes.ApplyInitial(content), () => changes.ApplyFinal(content), action);
		}
	}

	public static void AddUndoAction(this ICanvasViewModel vm, Annotation addedAnnotation)
	{
		if (addedAnnotation.Parent is { } removedFrom)
		{
			var content = vm.Content;
			var change = CanvasChange.Create(addedAnnotation, null, removedFrom);
			var action = new UserAction(UserActionType.AnnotationAdded, addedAnnotation.DisplayName);
			vm.UndoService.AddAction(() => change.ApplyInitial(content), () => change.ApplyFinal(content), action);
		}
	}

	public static void AddUndoAction(this ICanvasViewModel vm, Annotation removedAnnotation, AnnotatedDrawing removedFrom)
	{
		if (removedFrom.Id > 0)
		{
			var content = vm.Content;
			var change = CanvasChange.Create(null, removedAnnotation, removedFrom);
			var action = new UserAction(UserActionType.AnnotationRemoved, removedAnnotation.DisplayName);
			vm.UndoService.AddAction(() => change.ApplyInitial(content), () => change.ApplyFinal(content), action);
		}
	}

	public static void AddUndoAction(this ICanvasViewModel vm, Composition detachedComposition, Composition attachedComposition
		, ICompositionHost host, ICommand command)
	{
		AddUndoAction(vm, detachedComposition, attachedComposition, host, new UserAction(command));
	}

	public static void AddUndoAction(this ICanvasViewModel vm, Composition detachedComposition, Composition attachedComposition
		, ICompositionHost host, UserAction action)
	{
		vm.UndoService.AddAction(() => host.Attach(detachedComposition), () => host.Attach(attachedComposition), action);
	}

	/// <summary>
	/// Records an <see cref="InteractionCommit"/>. If the commit folds into the previous entry, it is first
	/// offered to <see cref="IUndoService.TryAppendToLastAction"/> for the latest entry of the same action type.
	/// Otherwise the commit lands as a fresh stack entry.
	/// </summary>
	public static void RecordInteractionCommit(this IUndoService u, InteractionCommit commit)
	{
		// Host is read once and captured by both closures on either path.
		var host = commit.Host;
		// FoldsIntoPrevious is only a request, and the service may still decline. In that case
		// execution falls through to AddAction, so the commit is never dropped.
		if (commit.FoldsIntoPrevious && u.TryAppendToLastAction(
			() => host.Attach(commit.Detached),
			() => host.Attach(commit.Attached),
			commit.Action.Type))
		{
			return;
		}

		u.AddAction(
			() => host.Attach(commit.Detached),
			() => host.Attach(commit.Attached),
			commit.Action);
	}
}
