/*
 * Defines CanvasChange, a change that can be applied to a canvas list in two directions.
 * ApplyInitial and ApplyFinal each await three protected hooks in the order before, on and after.
 * The base hooks do nothing, so a subclass overrides only the stages it needs. Static factory
 * methods choose the concrete change type from the arguments given, so callers never name a
 * subclass. DrawingChildList closes the generic child list over CanvasDrawing.
 */
namespace OblaRo.Drawing;

using OblaRo.Collections;
using OblaRo.Data;
using OblaRo.Drawing.Animation;
using OblaRo.Drawing.Effects;

public class CanvasChange
{
    /// <summary>
    /// Each hook is awaited before the next one starts, so an override of OnApplyInitial can rely
    /// on BeforeApplyInitial having finished.
    /// </summary>
    public async Task ApplyInitial(ICanvasList content)
    {
        await this.BeforeApplyInitial(content);
        await this.OnApplyInitial(content);
        await this.AfterApplyInitial(content);
    }

    public async Task ApplyFinal(ICanvasList content)
    {
        await this.BeforeApplyFinal(content);
        await this.OnApplyFinal(content);
        await this.AfterApplyFinal(content);
    }

    /// <summary>
    /// Every default hook returns an already completed task, so a subclass that overrides one stage
    /// leaves the other stages as no-ops.
    /// </summary>
    protected virtual Task BeforeApplyInitial(ICanvasList content)
    {
        return Task.CompletedTask;
    }

    protected virtual Task OnApplyInitial(ICanvasList content)
    {
        return Task.CompletedTask;
    }

    protected virtual Task AfterApplyInitial(ICanvasList content)
    {
        return Task.CompletedTask;
    }

    protected virtual Task BeforeApplyFinal(ICanvasList content)
    {
        return Task.CompletedTask;
    }

    protected virtual Task OnApplyFinal(ICanvasList content)
    {
        return Task.CompletedTask;
    }

    protected virtual Task AfterApplyFinal(ICanvasList content)
    {
        return Task.CompletedTask;
    }

    /// <summary>
    /// A shared plain instance whose hooks all do nothing; its HasChanges stays false because
    /// nothing in the base class sets it.
    /// </summary>
    public static CanvasChange None { get; } = new();
    public static CanvasChange Create(
        params CanvasChange[] changes)
    {
        // The params overload always passes false for doNotReverseOrderForApplyInitial, so only
        // the IEnumerable overload lets a caller choose that flag.
        return new CanvasChanges(changes.ToReadOnly(), false);
    }

    public static CanvasChange Create(
        IEnumerable<CanvasChange> changes,
        bool doNotReverseOrderForApplyInitial = false)
    {
        // The sequence is turned into a read-only collection with ToReadOnly before it reaches
        // CanvasChanges.
        return new CanvasChanges(
            changes.ToReadOnly(),
            doNotReverseOrderForApplyInitial);
    }

    public static CanvasChange Create(
        IReadOnlyArray<CanvasDrawing> addedChildren,
        IReadOnlyArray<CanvasDrawing> removedChildren,
        CanvasDrawing parent)
    {
        return new DrawingChildCollectionChange(
            addedChildren,
            removedChildren,
            parent);
    }

    /// <summary>
    /// Single-child form of the overload above; both build the same DrawingChildCollectionChange
    /// type.
    /// </summary>
    public static CanvasChange Create(
        CanvasDrawing addedChild,
        CanvasDrawing removedChild,
        CanvasDrawing parent)
    {
        return new DrawingChildCollectionChange(
            addedChild,
            removedChild,
            parent);
    }

    public static CanvasChange Create(
        Canvas added,
        Canvas removed,
        DrawingState removedPriorState,
        Transition? transition = null)
    {
        return new CanvasListChange(
            added,
            removed,
            removedPriorState,
            transition);
    }

    public static CanvasChange Create<T>(
        T added,
        T removed,
        DrawingState removedPriorState,
        DrawingChildListBase<T> list,
        Transition? transition = null)
        where T : CanvasDrawing
    {
        // The canvas-list path is taken only when both values are Canvas. If added is a Canvas and
        // removed is a plain drawing, a DrawingListChange is built instead. The list argument is
        // used only on that generic path.
        if (added is Canvas addedCanvas && removed is Canvas removedCanvas)
        {
            return Create(addedCanvas, removedCanvas, removedPriorState, transition);
        }

        return new DrawingListChange<T>(
            added,
            removed,
            removedPriorState,
            transition,
            list);
    }

    public static CanvasChange CreateStyleChange(
        CanvasDrawing drawing,
        IDataObject previousStyle)
    {
        return new DrawingStyleChange(drawing, previousStyle);
    }

    public static CanvasChange CreateLayoutChange(
        CanvasDrawing drawing,
        IDataObject previousLayout,
        IDataObject? previousShape = null,
        IDataObject? previousStyle = null)
    {
        return new DrawingLayoutChange(
            drawing,
            previousLayout,
            previousShape,
            previousStyle);
    }

    public static CanvasChange CreateShapeChange(
        CanvasDrawing drawing,
        IDataObject previousShape,
        IDataObject? previousLayout = null)
    {
        // This reuses DrawingLayoutChange with no previous style. Here previousLayout may be null,
        // while CreateLayoutChange requires it.
        return new DrawingLayoutChange(
            drawing,
            previousLayout,
            previousShape,
            null);
    }

    public static CanvasChange CreateVisibilityChange(
        CanvasDrawing drawing,
        bool previousVisibility)
    {
        // Visibility and z-index share DrawingPropertyChange. The property not being recorded is
        // passed as null, here the z-index.
        return new DrawingPropertyChange(
            drawing,
            previousVisibility,
            null);
    }

    public static CanvasChange CreateZIndexChange(
        CanvasDrawing drawing,
        int previousZIndex)
    {
        return new DrawingPropertyChange(
            drawing,
            null,
            previousZIndex);
    }

    /// <summary>
    /// Takes the same arguments as the next overload plus the previous scene index and position,
    /// and builds a SceneChange rather than a ScriptActiveMediaElementChange.
    /// </summary>
    public static CanvasChange Create(
        ScriptCanvas canvas,
        int previousSceneIndex,
        TimeSpan previousScenePosition,
        ScriptElement? addedMediaElement,
        ScriptElement? removedMediaElement,
        bool initialTextVisibility,
        IDataObject previousMediaLayout,
        IDataObject previousVideoLayout,
        IDataObject previousTextLayout)
    {
        return new SceneChange(
            canvas,
            previousSceneIndex,
            previousScenePosition,
            addedMediaElement,
            removedMediaElement,
            initialTextVisibility,
            previousMediaLayout,
            previousVideoLayout,
            previousTextLayout);
    }

    public static CanvasChange Create(
        ScriptCanvas canvas,
        ScriptElement? addedMediaElement,
        ScriptElement? removedMediaElement,
        bool initialTextVisibility,
        IDataObject previousMediaLayout,
        IDataObject previousVideoLayout,
        IDataObject previousTextLayout)
    {
        return new ScriptActiveMediaElementChange(
            canvas,
            addedMediaElement,
            removedMediaElement,
            initialTextVisibility,
            previousMediaLayout,
            previousVideoLayout,
            previousTextLayout);
    }

    /// <summary>
    /// Only subclasses can set this; the base class leaves it at false.
    /// </summary>
    public bool HasChanges { get; protected set; }
}

/// <summary>
/// The owner constructor passes the owning drawing to the base list, while the parameterless one
/// relies on the base's parameterless constructor.
/// </summary>
public class DrawingChildList : DrawingChildListBase<CanvasDrawing>
{
    public DrawingChildList(
        CanvasDrawing owner)
        : base(owner)
    {
    }

    public DrawingChildList()
    {
    }
}
