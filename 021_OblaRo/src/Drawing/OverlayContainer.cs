/*
 * The topmost, transparent, unmasked drawing layer of a MediaContainer, which may draw outside its
 * layout bounds and uses a RangeLayout by default.
 */
namespace OblaRo.Drawing;

public class OverlayContainer : DrawingContainer
{
    public MediaContainer Owner { get; }

    public OverlayContainer(MediaContainer owner) : base(owner.CanvasContext)
    {
        IsVisible = true;
        AutoGenerateMask = false;
        Mask = null;
        Owner = owner;
        IsConstrainedToLayoutBounds = false;
        Style.Fill = new SolidColorBrush(Colors.Transparent);
        ZIndex = Constants.ZIndexMax;
    }
    
    protected override void OnShapeChanging()
    {
        base.OnShapeChanging();
        // The mask is cleared again after each base shape change.
        Mask = null;
    }

    protected override Layout CreateDefaultLayout() => new RangeLayout();
}
