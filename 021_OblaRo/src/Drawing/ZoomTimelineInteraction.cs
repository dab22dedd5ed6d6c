/*
 * Zooms a timeline drawing's visible range around the time under the pointer, records the range at
 * begin, restores it on cancel, and on end adds an undoable range change to the base drawing
 * change.
 */
using System;
using System.Collections.Generic;
using OblaRo.Spatial;

namespace OblaRo.Drawing {
  public class ZoomTimelineInteraction : DrawingInteraction {
    private DateTimeRange? _initialVisibleRange = null;

    //
    // Methods
    //
    public bool Zoom(float factor, Point relativePosition) {
      // Targets that are not timelines are ignored.
      if (Target is not TimelineDrawing timeline)
        return false;

      var initialRange = timeline.VisibleRange;
      var pivotTime = timeline.XToDate(relativePosition.X);

      var totalDelta = initialRange.Duration.TotalSeconds;
      var percentX = relativePosition.X / timeline.Bounds.Width;

      const float zoomFactor = 1.33f;
      // A negative factor narrows the range to 0.75 of its span and zooms in; any other factor
      // widens it to 1.33 times.
      var factorMag = factor < 0 ? 0.75f : zoomFactor;

      // The pivot keeps its relative position. Example: a 100 s range with the pointer at 25 % and
      // a positive factor gives 33.25 s before the pivot and 99.75 s after it, 133 s in total.
      var leftBound = percentX * totalDelta * factorMag;
      var rightBound = (1 - percentX) * totalDelta * factorMag;

      var lCandidate = TimeSpan.FromSeconds(leftBound);
      var rCandidate = TimeSpan.FromSeconds(rightBound);

      var start = pivotTime - lCandidate;
      var end = pivotTime + rCandidate;

      // A collapsed or inverted range is rejected.
      if (start >= end)
        return false;

      var candidateRange =
        new DateTimeRange(
          start,
          end);

      timeline.SetVisibleRange(candidateRange);
      return true;
    }

    protected override void OnBegin() {
      base.OnBegin();

      if (Target is TimelineDrawing td) {
        _initialVisibleRange = td.VisibleRange;
      }
    }

    protected override void OnCancel() {
      var t = Target;
      // The base restores shape, layout and style first; then the visible range is restored.
      base.OnCancel();
      var initial = _initialVisibleRange;

      if (t is TimelineDrawing td && initial.HasValue) {
        td.SetVisibleRange(initial.Value);
      }

      _initialVisibleRange = null;
    }

    protected override CanvasChange OnEnd() {
      var t = Target;
      var change = base.OnEnd();

      if (t is TimelineDrawing td) {
        var changes = new List<CanvasChange> { change };

        var oldVal = _initialVisibleRange;
        var newVal = td.VisibleRange;

        if (oldVal.HasValue) {
          // Undo sets the range from begin and redo the range at end, both captured here.
          var visibleChange = new DelegatedCanvasChange(
              (_) => td.SetVisibleRange(oldVal.Value),
              (_) => td.SetVisibleRange(newVal));
          changes.Add(visibleChange);
        }

        change = CanvasChange.Create([.. changes]);
      }

      // The stored range is cleared so that the next interaction records its own.
      _initialVisibleRange = default;

      return change;
    }
  }
}
