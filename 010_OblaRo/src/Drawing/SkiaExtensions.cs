/*
 * Converts OblaRo geometry types (Extent, Point, point lists, IMatrix) to and from SkiaSharp
 * types, and adds image and canvas helpers. Resize redraws an image onto a new raster surface.
 * Rotate adds a rotation to the canvas's current total matrix. The helpers share no state, so call
 * order does not matter.
 */
using OblaRo;
using OblaRo.Collections;
using OblaRo.Spatial;
using SkiaSharp;
using LibHeifSharp;
using static OblaRo.Extensions.EquivalenceExtensions;
using static OblaRo.Extensions.NumericExtensions;

namespace OblaRo.Drawing;

public static class SkiaExtensions {

	/// <summary>
	/// The whole source is stretched to fill exactly newSize, so the aspect ratio is not kept.
	/// </summary>
	public static SKImage Resize( this SKImage source, SizeI newSize ) {
		using var renderTarget = SKSurface.Create( new SKImageInfo( newSize.Width, newSize.Height ) );
		using var paint = new SKPaint();
		renderTarget.Canvas.DrawImage( source, new SKRectI( 0, 0, newSize.Width, newSize.Height), null );
		renderTarget.Canvas.Flush();
		return renderTarget.Snapshot();
	}

	/// <summary>
	/// Near-zero rotations return early. Otherwise the rotation is PreConcat'ed, so it applies
	/// before the existing transforms. For angles in the 45–135 or 225–315 ranges, the pivot
	/// becomes (c, c), where c is the center X or Y. A 1/ratio-by-ratio scale then applies first:
	/// with ratio 2, x halves and y doubles.
	/// </summary>
	public static void Rotate( this SKCanvas canvas, float rotation, Extent rotatedBounds ) {

		if( rotation.IsEquivalentToZero( Tolerance.Offset( 0.01f ) ) )
			return;

		// Rotate about the viewport center.
		var rotationPoint = rotatedBounds.Center;
		var currentMatrix = canvas.TotalMatrix;
		var rotationMatrix = SKMatrix.CreateRotationDegrees( rotation, rotationPoint.X, rotationPoint.Y );
		var newMatrix = currentMatrix.PreConcat( rotationMatrix );

		// Rotating images sideways that aspect ratios that are not 1 require match up projection != viewport.
		// Sideways - accommodate heigh to width ratio by matching center axis x to y and vice-versa.
		var sideways = rotation.IsBetween( 45, 135 );
		var upsideDown = rotation.IsBetween( 225, 315 );
		if( sideways || upsideDown ) {
			var scalar = sideways
				? rotatedBounds.Center.X
				: rotatedBounds.Center.Y;
			rotationPoint = new Point( scalar, scalar );
			rotationMatrix = SKMatrix.CreateRotationDegrees( rotation, rotationPoint.X, rotationPoint.Y );
			newMatrix = currentMatrix.PreConcat( rotationMatrix );
			var scaleMatrix = SKMatrix.CreateScale( 1f/rotatedBounds.Aspect.Ratio, rotatedBounds.Aspect.Ratio );
			newMatrix = newMatrix.PreConcat( scaleMatrix );
		}

		canvas.SetMatrix( ref newMatrix );
	}

	public static SKMatrix ToSKMatrix( this IMatrix matrix ) {
		return new SKMatrix( matrix.ToRowMajorArray( true ) );
	}

	public static SKRect ToSKRect( this Extent extent ) {
		return new SKRect( extent.Left, extent.Top, extent.Right, extent.Bottom );
	}

	/// <summary>
	/// Extent is built from left, top, width and height, so Width and Height are passed rather than
	/// Right and Bottom.
	/// </summary>
	public static Extent ToOblaRoExtent( this SKRect rect ) {
		return new Extent( rect.Left, rect.Top, rect.Width, rect.Height );
	}

	public static SKRectI ToSKRectI( this Extent extent ) {
		return new SKRectI( extent.Left.ToInt32(), extent.Top.ToInt32(), extent.Right.ToInt32(), extent.Bottom.ToInt32() );
	}

	public static SKPoint ToSKPoint( this Point point ) {
		return new SKPoint( point.X, point.Y );
	}

	public static IReadOnlyArray<SKPoint> ToSkPoints( this IReadOnlyList<Point> points ) {
		return points.SelectToReadOnly( p => new SKPoint( p.X, p.Y ) );
	}

	/// <summary>
	/// An empty list yields an empty path. Reversing the list flips the winding direction, and
	/// isClosed adds a segment back to the first point.
	/// </summary>
	public static SKPath ToSkPath( this IReadOnlyList<Point> points, bool isClosed = true, bool reverseWinding = false ) {
		var path = new SKPath();
		if( points.Count == 0 )
			return path;
		if( reverseWinding )
			points = points.Reverse().ToReadOnly();
		path.MoveTo( points[0].ToSKPoint() );
		foreach( var point in points.Skip( 1 ) ) {
			path.LineTo( point.X, point.Y );
		}
		if( isClosed )
			path.Close();

		return path;
	}

	public static void SetMatrix( this SKCanvas canvas, IMatrix matrix ) {
		canvas.SetMatrix( matrix.ToSKMatrix() );
	}
}
