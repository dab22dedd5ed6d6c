/*
 * Limits panning of a scrolling text drawing to vertical movement of its text container, capping
 * how far down the text may travel. The container's layout is snapshotted when the interaction
 * begins. On cancel that snapshot is reapplied, and on end it becomes the before-state of an
 * undoable layout change.
 */
using OblaRo.Data;
using OblaRo.Spatial;

namespace OblaRo.Drawing;

public class PanTextInteraction : PanInteraction
{
    private IDataObject? _initialTextContainerLayout = null;
    public override bool Pan(ref Vector offset)
    {
        // When the target refuses user panning or is not a scrolling text drawing, the offset is
        // zeroed and false is returned, so the caller sees no movement.
        if (!Target.CanUserPan)
        {
            offset = Vector.Zero;
            return false;
        }
        if (Target is not ScrollingTextDrawing textDrawing)
        {
            offset = Vector.Zero;
            return false;
        }

        // Prohibit horizontal pans if the text overflows (i.e. we want the text alignment to be fixed).
        offset = new Vector(0f, offset.Y);
        // Example: with a container height of 200, Y at 80 and an offset of 40, top becomes 120
        // and is capped to 100; negative values have no lower bound here.
        var top = textDrawing.TextContainer.Layout.Y + offset.Y;
        var containerHeight = textDrawing.TextContainer.Transforms.LayoutSize.Height;

        // Limit panned position to half the height of the height
        if (top > containerHeight / 2f)
            top = containerHeight / 2f;

        textDrawing.TextContainer.Layout.Y = top;
        return true;
    }

    protected override void OnBegin()
    {
        base.OnBegin();
        if (Target is ScrollingTextDrawing textDrawing)
            _initialTextContainerLayout = textDrawing.TextContainer.Layout.ToDataObject();
    }

    protected override void OnCancel()
    {
        // Target is captured before the base call so the restore below acts on the drawing that
        // was panned.
        var content = Target;

        base.OnCancel();

        // Cancel layout changes for text that was panned.
        if (content is ScrollingTextDrawing textDrawing)
        {
            var initialLayout = _initialTextContainerLayout;
            if (initialLayout != null)
            {
                DrawingChange.ApplyLayout(initialLayout, textDrawing.TextContainer);
            }
        }
        _initialTextContainerLayout = null;
    }

    protected override CanvasChange OnEnd()
    {
        var content = Target;

        var change = base.OnEnd();

        if (content is ScrollingTextDrawing textDrawing)
        {
            // The base change is combined with a layout change for the text container, using the
            // snapshot as its before-state.
            change = CanvasChange.Create([
                change,
                new DrawingLayoutChange(textDrawing.TextContainer, _initialTextContainerLayout)
            ]);
        }
        // The snapshot is cleared so a later interaction cannot reuse a stale layout.
        _initialTextContainerLayout = null;
        return change;
    }
}
