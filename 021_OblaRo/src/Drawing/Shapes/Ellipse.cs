namespace OblaRo.Drawing.Shapes;

using System;
using System.Collections.Generic;
using Collections;
using Spatial;

/// <summary>
/// Describes an ellipse shape.
/// </summary>
public class Ellipse : RectangularShape<Ellipse>
{
    /// <summary>
    /// Initializes a new instance of the <see cref="Ellipse"/> class.
    /// </summary>
    public Ellipse()
    {
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="Ellipse"/> class.
    /// </summary>
    /// <param name="x">The x-coordinate of the upper-left corner of the ellipse.</param>
    /// <param name="y">The y-coordinate of the upper-left corner of the ellipse.</param>
    /// <param name="width">The width of the ellipse.</param>
    /// <param name="height">The height of the ellipse.</param>
    public Ellipse(float x, float y, float width, float height)
        : base(x, y, width, height)
    {
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="Ellipse"/> class.
    /// </summary>
    /// <param name="rect">A <see cref="Extent"/> that defines the position and size of the ellipse.</param>
    public Ellipse(Extent rect)
        : base(rect)
    {
    }

    /// <summary>
    /// Returns a <see cref="Polygon"/> that represents the outline of this <see cref="Ellipse"/>.
    /// </summary>
    /// <param name="segments">The number of segments to simulate the ellipse as a polygon.</param>
    /// <returns>A <see cref="Polygon"/> that represents the outline of this <see cref="Ellipse"/>.</returns>
    public Polygon ToOutline(int segments) => this.ToFlattened(0, segments);

    /// <summary>
    /// Returns a flattened <see cref="Polygon"/> that represents the outline of this <see cref="Ellipse"/>.
    /// </summary>
    /// <param name="strokeThickness">The stroke thickness to account for.</param>
    /// <param name="segments">The number of segments to simulate the ellipse as a polygon.</param>
    /// <returns>A <see cref="Polygon"/> that represents the outline of this <see cref="Ellipse"/>.</returns>
    public Polygon ToFlattened(float strokeThickness, int segments)
    {
        List<Point> points = [];
        // segments is expected to be positive. With zero the step is infinite and only the point
        // at angle 0 is produced.
        var angle = MathF.Tau / segments;
        var cx = this.Center.X;
        var cy = this.Center.Y;
        // Adding the stroke to the diameter grows each radius by half the stroke. Width 100 with
        // stroke 4 gives 52.
        var w = (this.Width + strokeThickness) / 2d;
        var h = (this.Height + strokeThickness) / 2d;
        for (var theta = 0.0; theta < MathF.Tau; theta += angle) {
            var x = cx + (w * Math.Cos(theta));
            // The sine is subtracted, so as theta grows from 0 the points move from (cx + w, cy)
            // toward smaller y first.
            var y = cy - (h * Math.Sin(theta));
            points.Add(new((float)x, (float)y));
        }

        // The first point is not repeated at the end; the polygon's closure is left implicit.
        return new(points.ToReadOnly());
    }
}
