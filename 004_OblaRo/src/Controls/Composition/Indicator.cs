/*
 * Base for overlay indicators: it keeps the transform each was built with, anchors it top-left so
 * subclasses place it by translation, and subclasses return a new copy for a new transform.
 */
using System.Windows.Controls;
using OblaRo.Graphics;
using OblaRo.Spatial;

namespace OblaRo.Controls.Composition;

public abstract class Indicator : Grid
{
    public abstract Indicator WithTransform(IScaleTranslateMatrix hostTransform);

    protected Indicator(IScaleTranslateMatrix transform)
    {
        Transform = transform;
        HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
        VerticalAlignment = System.Windows.VerticalAlignment.Top;
    }

    protected static Geometry TransformGeometry(Geometry geometry, IScaleTranslateMatrix transform)
    {
        // Only the transformed bounds survive, so the result is always a rectangle; any side
        // shorter than 2 is inflated by its shortfall, so points and lines still give a visible
        // area.
        var tf = geometry.Bounds.Transform(transform);
        const float minDimension = 2;
        // Ensure 2D even for 1D / 0D geometries.
        if (tf.Width < minDimension) tf = tf.Inflate(new Size(minDimension - tf.Width, 0));
        if (tf.Height < minDimension) tf = tf.Inflate(new Size(0, minDimension - tf.Height));
        return new Geometry.Rectangle(tf);
    }
    
    public IScaleTranslateMatrix Transform { get; init; }
}
