/*
 * Places a sticker on a page and builds new stickers from their settings. CreateSticker sizes a
 * rounded Rectangle from the scaled settings, wraps it in an ExhibitSticker, sets its layout and
 * stroke, and applies the settings. SetPosition then moves the shape's origin to a chosen anchor
 * on the page bounds plus an offset, keeping the shape's size.
 */
using OblaRo.Drawing;
using OblaRo.Drawing.Annotations;
using OblaRo.Drawing.Shapes;
using OblaRo.Media;
using OblaRo.Settings;
using OblaRo.Spatial;

namespace OblaRo.Services;

public static class ExhibitStickerExtensions
{
    public static void SetPosition(this ExhibitSticker s, Vector offset, AnchorPoint referencePoint, Extent pageBounds)
    {
        Size         shapeSize = s.Shape.Size;
        Vector       actualOffset = offset;
        Point        extentControlPoint;
        Extent       extent;
        Rectangle?   rectangle;

        // Each anchor is a corner, an edge midpoint or the centre of pageBounds; any other value
        // throws ArgumentOutOfRangeException.
        switch (referencePoint)
        {
            case AnchorPoint.TopLeft:       extentControlPoint = pageBounds.TopLeft; break;
            case AnchorPoint.TopCenter:     extentControlPoint = new(pageBounds.Center.X, pageBounds.Top); break;
            case AnchorPoint.TopRight:      extentControlPoint = pageBounds.TopRight; break;
            case AnchorPoint.MidLeft:       extentControlPoint = new(pageBounds.Left, pageBounds.Center.Y); break;
            case AnchorPoint.MidCenter:     extentControlPoint = pageBounds.Center; break;
            case AnchorPoint.MidRight:      extentControlPoint = new(pageBounds.Right, pageBounds.Center.Y); break;
            case AnchorPoint.BotLeft:       extentControlPoint = pageBounds.BottomLeft; break;
            case AnchorPoint.BotCenter:     extentControlPoint = new(pageBounds.Center.X, pageBounds.Bottom); break;
            case AnchorPoint.BotRight:      extentControlPoint = pageBounds.BottomRight; break;
            default:                        throw new ArgumentOutOfRangeException(nameof(referencePoint));
        }
        // For example, TopLeft at (0, 0) with an offset of (10, 5) gives (10, 5).
        extentControlPoint += actualOffset;

        // The anchored point becomes the extent's X and Y, while the width and height come from
        // the current shape.
        extent = new Extent(extentControlPoint.X, extentControlPoint.Y, shapeSize.Width, shapeSize.Height);

        // Only Rectangle shapes get new points; any other shape is left where it was.
        rectangle = s.Shape as Rectangle;
        if (rectangle is not null)
            rectangle.SetPoints(extent.ToPoints());
    }

    public static ExhibitSticker CreateSticker(this ExhibitStickerSettings settings, ITextMetricsProvider tp)
    {
        // For example, a Size of 100×40 with a Scale of (2, 1.5) gives a 200×60 rectangle.
        float width  = settings.Size.Width * settings.Scale.X;
        float height = settings.Size.Height * settings.Scale.Y;
        // The origin of -1, -1 holds until SetPosition moves the rectangle.
        var   shape  = new Rectangle(new Extent(-1, -1, width, height))
        {
            CornerRadius = settings.RoundedCornerRadius * settings.Scale.LargestDimension
        };
        var s = new ExhibitSticker(shape);

        s.Layout = new PositionedLayout();
        s.Style.Stroke = new Stroke
        {
            Brush     = Brushes.SolidBlack,
            Thickness = settings.StrokeThickness * settings.Scale.LargestDimension,
        };
        s.UpdateSettings(settings, settings.Scale.LargestDimension, tp);
        return s;
    }
}
