/*
 * Records swapping one canvas, or one drawing in a child list, for another, and can undo and redo
 * the swap. OnApplyInitial snapshots the added item with DrawingState.Create and then brings back
 * the removed one. OnApplyFinal snapshots the removed item and then brings back the added one, so
 * each direction saves what the other will need. A plain item is restored by resetting its
 * children from the saved state and showing it, while references to the item and its saved media
 * are held. A script canvas is instead reopened at its saved scene, position, text visibility,
 * media element and layouts.
 */
using OblaRo.Collections;
using OblaRo.Data;
using OblaRo.Drawing.Annotations;
using OblaRo.Drawing.Effects;
using OblaRo.Models;
using OblaRo.Drawing.Animation;
using OblaRo.Drawing.Shapes;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.IO;
using OblaRo.Drawing;

namespace OblaRo.Drawing;

/// <summary>
/// Undoes and redoes the replacement of one whole canvas by another through the canvas list.
/// </summary>
public class CanvasListChange : CanvasChange
{
  /// <summary>
  /// HasChanges is false only when both canvases are null. removedPriorState is the saved state the
  /// removed canvas is later restored from.
  /// </summary>
  public CanvasListChange(Canvas addedCanvas, Canvas removedCanvas,
    DrawingState? removedPriorState, Transition transition)
  {
    Added = addedCanvas;
    Removed = removedCanvas;
    RemovedAttachedState = removedPriorState;
    Transition = transition;
    HasChanges = addedCanvas is not null || removedCanvas is not null;
  }
  
  protected DrawingState? RemovedAttachedState { get; set; }
  /// <summary>
  /// Stays null until the first OnApplyInitial snapshots the added canvas, so an OnApplyFinal that
  /// runs before that leaves the added canvas untouched.
  /// </summary>
  protected DrawingState? AddedAttachedState { get; set; }
  protected Transition Transition { get; }
  
  public Canvas? Added { get; }
  public Canvas? Removed { get; }
  
  protected override async Task OnApplyInitial(ICanvasList content)
  {
    if (Added is not null)
    {
      AddedAttachedState = DrawingState.Create(Added);
    }

    // A script canvas is reopened from its script only when its saved state is a
    // ScriptCanvasState; any other saved state falls through to the generic branch.
    if (Removed is ScriptCanvas removedScriptCanvas
        && RemovedAttachedState is ScriptCanvasState removedScriptState)
    {
      await ApplyScriptState(content, removedScriptCanvas.Script, removedScriptState);
    }
    else if (Removed is not null && RemovedAttachedState is {} removedPriorState)
    {
      // Both holds are disposed at the end of this block, so the canvas and the saved children's
      // media stay referenced until ShowCanvas has completed.
      using var _ = Removed.HoldReference();
      using var __ = await removedPriorState.Children.HoldMediaReference();
      Removed.Children.SetItems(removedPriorState.Children);
      await content.ShowCanvas(Removed, Transition);
    }
  }
  
  protected override async Task OnApplyFinal(ICanvasList content)
  {
    if (Removed is not null)
    {
      // The removed canvas is snapshotted before the added one is shown, so a later OnApplyInitial
      // can bring it back as it was just before.
      RemovedAttachedState = DrawingState.Create(Removed);
    }

    if (Added is ScriptCanvas addedScriptCanvas
        && AddedAttachedState is ScriptCanvasState addedScriptState)
    {
      await ApplyScriptState(content, addedScriptCanvas.Script, addedScriptState);
    }
    else if (Added is not null && AddedAttachedState is {} addedPriorState)
    {
      using var _ = Added.HoldReference();
      using var __ = await addedPriorState.Children.HoldMediaReference();
      Added.Children.SetItems(addedPriorState.Children);
      await content.ShowCanvas(Added, Transition);
    }
  }
  
  private async Task ApplyScriptState(ICanvasList content, IScriptRecord script, ScriptCanvasState state)
  {
    // ShowScript may leave a non-script canvas active, so the saved position, media element,
    // visibility and layouts are applied only when the active canvas is a ScriptCanvas.
    await content.ShowScript(script, state.SceneIndex, state.HideAllLinks, Transition);
    var activeCanvas = content.ActiveCanvas;
    if (activeCanvas is ScriptCanvas activeScriptCanvas)
    {
      await activeScriptCanvas.SceneTimeline.Seek(state.ScenePosition, TimelineSeekOrigin.Begin);
      // This runs after the seek, so the elements follow the script timeline's updated position.
      activeScriptCanvas.Elements.SetPosition(activeScriptCanvas.ScriptTimeline.Position);
      activeScriptCanvas.TextElementContainer.IsVisible = state.IsTextVisible;
      var mediaElementContainer = activeScriptCanvas.MediaElementContainer;
      if (state.ActiveMediaElement is {} activeMediaElement)
      {
        await activeScriptCanvas.Elements.ReplaceActive(mediaElementContainer, _ => activeMediaElement);
      }

      // Layouts are copied after any media element swap, onto the containers of the canvas that is
      // now active.
      state.MediaLayout.CopyTo(activeScriptCanvas.MediaElementContainer.Layout);
      state.TextLayout.CopyTo(activeScriptCanvas.TextElementContainer.Layout);
      state.VideoLayout.CopyTo(activeScriptCanvas.VideoElementContainer.Layout);
    }
  }
}

/// <summary>
/// Uses the same swap logic as CanvasListChange, but for a drawing in a child list. List.Transition
/// takes the outgoing item first and the incoming item second, and null there means nothing comes
/// in.
/// </summary>
public class DrawingListChange<TDrawing> : CanvasChange where TDrawing : CanvasDrawing
{
  public DrawingListChange(TDrawing? added, TDrawing? removed,
    DrawingState? removedPriorState, Transition transition,
    DrawingChildListBase<TDrawing> list)
  {
    Added = added;
    Removed = removed;
    RemovedAttachedState = removedPriorState;
    List = list;
    Transition = transition;
    HasChanges = added is not null || removed is not null;
  }

  protected DrawingState? RemovedAttachedState { get; set; }
  protected DrawingState? AddedAttachedState { get; set; }
  protected Transition Transition { get; }
  protected DrawingChildListBase<TDrawing> List { get; }
  
  public TDrawing? Added { get; }
  public TDrawing? Removed { get; }

  protected override async Task OnApplyInitial(ICanvasList content)
  {
    if (Added is not null)
    {
      AddedAttachedState = DrawingState.Create(Added);
    }

    // When nothing was removed, undo only takes the added drawing out.
    if (Removed is not null && RemovedAttachedState is {} removedPriorState)
    {
      using var _ = Removed.HoldReference();
      using var __ = await removedPriorState.Children.HoldMediaReference();
      Removed.Children.SetItems(removedPriorState.Children);
      await List.Transition(Added, Removed, Transition);
    }
    else if (Removed is null && Added is not null)
    {
      await List.Transition(Added, null, Transition);
    }
  }

  protected override async Task OnApplyFinal(ICanvasList content)
  {
    if (Removed is not null)
    {
      RemovedAttachedState = DrawingState.Create(Removed);
    }
    
    if (Added is not null && AddedAttachedState is {} addedPriorState)
    {
      using var _ = Added.HoldReference();
      using var __ = await addedPriorState.Children.HoldMediaReference();
      Added.Children.SetItems(addedPriorState.Children);
      await List.Transition(Removed, Added, Transition);
    }
    else if (Added is null && Removed is not null)
    {
      await List.Transition(Removed, null, Transition);
    }
  }
}
