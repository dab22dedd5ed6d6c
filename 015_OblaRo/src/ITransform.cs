using System.Collections.Frozen;
using System.Diagnostics.Contracts;
using System.Diagnostics.CodeAnalysis;

using OblaRo.Spatial;

namespace OblaRo;

/// <summary>
/// A matrix transformation, whether affine or otherwise.
/// </summary>
public interface ITransform
{
   /// <summary>
   /// Applies this transform to the specified extent.
   /// </summary>
   /// <param name="extent">Extent to transform.</param>
   /// <returns>The transformed extent.</returns>
   Extent Transform(Extent extent);

   /// <summary>
   /// Applies the transformation to a point.
   /// </summary>
   /// <param name="x">X position of point to transform.</param>
   /// <param name="y">Y position of point to transform.</param>
   /// <returns>The transformed point.</returns>
   Point Transform(float x, float y);

   /// <summary>
   /// Applies the transformation to a point.
   /// </summary>
   /// <param name="point">Point to transform.</param>
   /// <returns>The transformed point.</returns>
   Point Transform(Point point);

   /// <summary>
   /// Transforms a size rather than a point, so any translation should leave it unchanged and only
   /// scaling and similar parts apply.
   /// </summary>
   Size Transform(Size size);

   /// <summary>
   /// Transforms a single length in points, for example a line width, rather than a position.
   /// </summary>
   float Transform(float points);

   /// <summary>
   /// Gets a mathematical matrix that represents this transform.
   /// </summary>
   /// <returns>A matrix.</returns>
   Matrix ToMatrix();

   /// <summary>
   /// Applies a set of points to this transformation.
   /// </summary>
   /// <param name="points">Points to transform.</param>
   /// <returns>An array of transformed points.</returns>
   IReadOnlyList<Point> Transform(
      IReadOnlyList<Point> points);

   /// <summary>
   /// Gets an instance of this interface that is the inverse of ths instance.
   /// </summary>
   ITransform Inverse { get; }

   /// <summary>
   /// Whether this transform is an identity transform.
   /// </summary>
   bool IsIdentity { get; }
}
