/*
 * Adds and removes child drawings of one parent as a reversible step. OnApplyInitial takes the
 * added children out and appends the removed ones, and OnApplyFinal does the reverse. Each
 * direction first holds media references on the children it reinserts and clears the children of
 * any callouts among them.
 */
using OblaRo.Collections;
using OblaRo.Data;
using OblaRo.Drawing.Annotations;
using CommunityToolkit.Mvvm.ComponentModel;

namespace OblaRo.Drawing;

public class DrawingChildCollectionChange : DrawingChange
{
  /// <summary>
  /// Null children are dropped, so passing two nulls gives a change whose HasChanges is false.
  /// </summary>
  public DrawingChildCollectionChange(CanvasDrawing? addedChild,
    CanvasDrawing? removedChild, CanvasDrawing parent)
    : this(addedChild.AsReadOnlyArrayOfWhereNotNull(),
    removedChild.AsReadOnlyArrayOfWhereNotNull(), parent)
  {
  }

  public DrawingChildCollectionChange(IReadOnlyArray<CanvasDrawing>? addedChildren,
    IReadOnlyArray<CanvasDrawing>? removedChildren, CanvasDrawing parent)
    : base(parent)
  {
    AddedChildren = addedChildren ?? ReadOnlyArray<CanvasDrawing>.Empty;
    RemovedChildren = removedChildren ?? ReadOnlyArray<CanvasDrawing>.Empty;
    HasChanges = AddedChildren.Count > 0 || RemovedChildren.Count > 0;
  }

  public IReadOnlyArray<CanvasDrawing> AddedChildren { get; }
  public IReadOnlyArray<CanvasDrawing> RemovedChildren { get; }

  protected override async Task OnApplyInitial(ICanvasList content)
  {
    using var _ = await RemovedChildren.HoldMediaReference();
    foreach (var removedCallout in RemovedChildren.OfType<CalloutAnnotation>())
    {
      removedCallout.Children.Clear();
    }

    // Reinserted children go to the end rather than their former places. Children [A, B, C] with
    // added [C] and removed [D] become [A, B, D], and OnApplyFinal then gives [A, B, C].
    var list = Drawing.Children.Except(AddedChildren).Concat(RemovedChildren).ToReadOnly();
    Drawing.Children.SetItems(list);
  }

  protected override async Task OnApplyFinal(ICanvasList content)
  {
    using var _ = await AddedChildren.HoldMediaReference();
    foreach (var addedCallout in AddedChildren.OfType<CalloutAnnotation>())
    {
      addedCallout.Children.Clear();
    }
    
    var list = Drawing.Children.Except(RemovedChildren).Concat(AddedChildren).ToReadOnly();
    Drawing.Children.SetItems(list);
  }
}
