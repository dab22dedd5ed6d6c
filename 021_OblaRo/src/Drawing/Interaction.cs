/*
 * Keeps the target of an interaction from Begin until the interaction ends.
 */
using System;

namespace OblaRo.Drawing {
  public class Interaction<T> : Interaction where T : class {
    public virtual void Begin(
        T target,
        ICanvasContext canvasContext,
        Action<bool> endedCallback) {

      // Target is set before the base Begin so that begin hooks can read it.
      Target = target;
      Begin(canvasContext, endedCallback);
    }

    protected override void OnEnded() {
      base.OnEnded();
      Target = default;
    }

    protected T Target { get; private set; } = default;
  }
}
