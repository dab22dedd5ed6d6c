/*
 * Hands panning of a timeline drawing to the drawing's own PanContent, snapshotting its content
 * container layout when the interaction begins. On cancel the snapshot is restored. On end the
 * ticks are refreshed and the snapshot becomes the before-state of a layout change combined with
 * the base change.
 */
using OblaRo.Data;
using OblaRo.Spatial;

namespace OblaRo.Drawing;

public class PanTimelineInteraction : PanInteraction
{
    private IDataObject? _initialContentContainerLayout = null;
    public override bool Pan(ref Vector offset)
    {
        // The null-conditional check also rejects a missing Target, zeroing the offset.
        if (Target?.CanUserPan != true)
        {
            offset = Vector.Zero;
            return false;
        }
        if (Target is not TimelineDrawing textDrawing)
        {
            offset = Vector.Zero;
            return false;
        }
        
        // PanContent receives the offset by ref, so it can adjust it, and its result decides
        // whether the pan counts as handled.
        return textDrawing.PanContent(ref offset);
    }

    protected override void OnBegin()
    {
        base.OnBegin();
        if (Target is TimelineDrawing timelineDrawing)
            _initialContentContainerLayout = timelineDrawing.ContentContainer.Layout.ToDataObject();
    }

    protected override void OnCancel()
    {
        var content = Target;

        base.OnCancel();

        // Cancel layout changes for text that was panned.
        var initialLayout = _initialContentContainerLayout;
        // The layout is restored only when a snapshot was taken in OnBegin.
        if (content is TimelineDrawing timelineDrawing && initialLayout != null)
        {
            DrawingChange.ApplyLayout(initialLayout, timelineDrawing.ContentContainer);
        }
        _initialContentContainerLayout = null;
    }

    protected override CanvasChange OnEnd()
    {
        var content = Target;

        var change = base.OnEnd();

        var initialLayout = _initialContentContainerLayout;
        // Without a snapshot no layout change is added, and only the base change is returned.
        if (content is TimelineDrawing timelineDrawing && initialLayout != null)
        {
            // Ticks are recomputed once the pan finishes, before the change is built.
            timelineDrawing.UpdateTicks();
            change = CanvasChange.Create([
                change,
                new DrawingLayoutChange(timelineDrawing.ContentContainer, initialLayout)
            ]);
        }
        _initialContentContainerLayout = null;
        return change;
    }
}
