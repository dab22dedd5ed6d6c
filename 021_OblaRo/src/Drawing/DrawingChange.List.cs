/*
 * Combines canvas changes: CanvasChanges runs a list of child changes as one step, and
 * DelegatedCanvasChange wraps a pair of callbacks, one for each direction.
 */
using OblaRo.Collections;
using OblaRo.Drawing.Animation;

namespace OblaRo.Drawing;

public class CanvasChanges : CanvasChange
{
  /// <summary>
  /// HasChanges is true when any child has changes, and false for an empty list.
  /// </summary>
  public CanvasChanges(IReadOnlyArray<CanvasChange> changes, bool doNotReverseOrderForApplyInitial = false)
  {
    Guard.IsNotNull(changes, nameof(changes));
    Changes = changes;
    HasChanges = changes.Any(c => c.HasChanges);
    DoNotReverseOrderForApplyInitial = doNotReverseOrderForApplyInitial;
  }

  public bool DoNotReverseOrderForApplyInitial { get; }
  public IReadOnlyArray<CanvasChange> Changes { get; }
  
  protected override async Task OnApplyInitial(ICanvasList content)
  {
    // By default the children are reverted last to first. For [A, B, C], ApplyInitial runs C, B,
    // A, while ApplyFinal runs A, B, C; the flag keeps forward order for both.
    var changes = DoNotReverseOrderForApplyInitial
      ? Changes : Changes.Reverse();
    foreach (var change in changes)
    {
      await change.ApplyInitial(content);
    }
  }

  protected override async Task OnApplyFinal(ICanvasList content)
  {
    foreach (var change in Changes)
    {
      await change.ApplyFinal(content);
    }
  }
}

public class DelegatedCanvasChange : CanvasChange
{
  private readonly Action<ICanvasList> _applyInitial;
  private readonly Action<ICanvasList> _applyFinal;

  public DelegatedCanvasChange(Action<ICanvasList> applyInitial, Action<ICanvasList> applyFinal)
  {
    _applyInitial = applyInitial;
    _applyFinal = applyFinal;
    // This counts as a change whatever the callbacks do.
    HasChanges = true;
  }
  
  protected override Task OnApplyInitial(ICanvasList content)
  {
    return TaskHelper.InvokeAndReturnAsTask(() => _applyInitial(content));
  }

  protected override Task OnApplyFinal(ICanvasList content)
  {
    return TaskHelper.InvokeAndReturnAsTask(() => _applyFinal(content));
  }
}
