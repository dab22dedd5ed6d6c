namespace OblaRo.Drawing.Shapes;

/// <summary>
///   Represents a free form shape comprised entirely of triangles, where
///   each successive point on the triangle strip is the next vertex (Point)
///   in the triangle.
/// </summary>
public class TriangleStrip : FreeformShape<TriangleStrip>
{
   /// <summary>
   ///    Initializes a <see cref="TriangleStrip"/> object.
   /// </summary>
   public TriangleStrip() { }

   /// <summary>
   ///    Initializes a <see cref="TriangleStrip"/> object.
   /// </summary>
   public TriangleStrip(IReadOnlyArray<Point> points)
      : base(points) { }

   /// <summary>
   ///    Initializes a <see cref="TriangleStrip"/> object.
   /// </summary>
   public TriangleStrip(PointList points)
      : base(points.ReadOnly) { }

   /// <summary>
   ///    Gets whether this triangle strip is closed, being that the first
   ///    and last points are the same vertex.
   /// </summary>
   public override bool IsClosed => true;
}
