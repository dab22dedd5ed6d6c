/*
 * Maps a drop point from host element coordinates into the surface's local space and centres a
 * sticker of the given size on it. TryPlace returns false with a default placement when that
 * mapping fails. Otherwise it asks GetAnchoredOffset for the nearest of nine page reference points
 * (corners, edge midpoints and centre) and records the sticker's offset from that point.
 */
using OblaRo.Settings;
using OblaRo.Spatial;

namespace OblaRo.Presentation.Composition;

public static class ExhibitStickerDropPlacement {
	public readonly record struct Placement( Extent Bounds, Vector Offset, AnchorPoint ReferencePoint );

	public static bool TryPlace( Point dropPoint,
	                             Size elementSize,
	                             SizeI targetResolution,
	                             Vector targetToSurfaceOffset,
	                             Matrix surfaceTransform,
	                             Extent pageBounds,
	                             Size stickerSize,
	                             out Placement placement ) {
		// Set first so the out value is defined on the early false return.
		placement = default;

		if ( !HostCoordinates.TryMapElementToLocal( elementSize,
		                                            targetResolution,
		                                            targetToSurfaceOffset,
		                                            surfaceTransform,
		                                            dropPoint,
		                                            out var position ) )
			return false;

		GetAnchoredOffset( position, pageBounds, out var offset, out var anchorPoint );

		var half = stickerSize.ToVector() / 2;

		// Both the bounds and the offset subtract half the sticker size, so the drop point becomes
		// the sticker's centre and the offset is measured from its top-left corner. For example,
		// with position (100,50), a 40×20 sticker and the TopLeft anchor at (0,0), the bounds
		// start at (80,40) and the offset is (80,40).
		placement = new Placement( new Extent( position - half, stickerSize ), offset - half, anchorPoint );
		return true;
	}

	public static void GetAnchoredOffset( Point position, Extent pageBounds, out Vector offset, out AnchorPoint anchorPoint ) {
		var candidates = new List< (Point Corner, AnchorPoint Anchor) >( 9 ) {
			( new Point( pageBounds.Left, pageBounds.Top ), AnchorPoint.TopLeft ),
			( new Point( pageBounds.Center.X, pageBounds.Top ), AnchorPoint.TopCenter ),
			( new Point( pageBounds.Right, pageBounds.Top ), AnchorPoint.TopRight ),
			( new Point( pageBounds.Left, pageBounds.Center.Y ), AnchorPoint.MidLeft ),
			( new Point( pageBounds.Center.X, pageBounds.Center.Y ), AnchorPoint.MidCenter ),
			( new Point( pageBounds.Right, pageBounds.Center.Y ), AnchorPoint.MidRight ),
			( new Point( pageBounds.Left, pageBounds.Bottom ), AnchorPoint.BotLeft ),
			( new Point( pageBounds.Center.X, pageBounds.Bottom ), AnchorPoint.BotCenter ),
			( new Point( pageBounds.Right, pageBounds.Bottom ), AnchorPoint.BotRight ),
		};

		anchorPoint = AnchorPoint.TopLeft;
		offset = new Vector( float.MaxValue );

		foreach ( var candidate in candidates ) {
			var candidateOffset = position - candidate.Corner;
			// The comparison is strict, so on equal distances the earlier candidate in list order
			// is kept.
			if ( candidateOffset.Length < offset.Length ) {
				offset      = candidateOffset;
				anchorPoint = candidate.Anchor;
			}
		}
	}
}
