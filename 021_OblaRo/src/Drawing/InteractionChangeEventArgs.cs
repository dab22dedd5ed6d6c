/*
 * Event data that pairs a canvas change with its drawing.
 */
using System;

namespace OblaRo.Drawing {
  public class InteractionChangeEventArgs : EventArgs {
    public InteractionChangeEventArgs(CanvasChange change, CanvasDrawing drawing) {
      Change = change;
      Drawing = drawing;
    }

    public CanvasDrawing Drawing { get; }
    public CanvasChange Change { get; }
  }
}
