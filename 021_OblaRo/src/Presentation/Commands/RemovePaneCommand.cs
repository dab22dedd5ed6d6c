using System.Diagnostics.CodeAnalysis;
using OblaRo.Graphics;
using OblaRo.Graphics.Commands;
using OblaRo.Graphics.Composition;
using static OblaRo.Graphics.Layout;
using OblaRo.Presentation.Composition;
using OblaRo.Spatial;

namespace OblaRo.Presentation.Commands;

using Composition = OblaRo.Graphics.Composition.Composition;

/// <summary>
/// Removes the pane at <see cref="PaneIndex"/> from the composition's pane container and
/// expands each pane that was adjacent to the removed pane so the surviving panes keep filling
/// the container (the removed pane's space is redistributed among its qualifying neighbours).
/// </summary>
public sealed record RemovePaneCommand ( int PaneIndex ) : CompositionCommand;

/// <summary>
/// Applies <see cref="RemovePaneCommand"/>. Refuses when there would be no pane left (single
/// pane) or the index is out of range.
/// </summary>
[ServiceRegistration (CreationPolicy.Singleton, typeof( ICompositionCommandHandler<RemovePaneCommand> ))]
public sealed class RemovePaneHandler : ICompositionCommandHandler<RemovePaneCommand>
{
    public bool TryApply(
        Composition composition,
        RemovePaneCommand command,
        [NotNullWhen(true)] out Composition? result )
    {
        result= null;

        var rootBuilder = VisualBuilder.FromVisual( composition.Root );

        if( !rootBuilder.TryGetPaneContainer( out var paneContainer ) )
            return false;

        var count = paneContainer.Children.Count;
        var index = command.PaneIndex;

        // Removing the last pane would leave the container empty, so one pane or an out-of-range
        // index is refused.
        if( count <= 1 || index < 0 || index >= count )
            return false;

        // Resolve every pane slot to an explicit anchored rect, so adjacency is well defined even
        // for panes that had no stored layout.
        PaneLayoutHelper.EnsureAnchoredPanes( paneContainer );

        // The cast relies on the preceding call having given every child an Anchored layout.
        var rects = paneContainer.Children
            .Select( p => ( (Anchored) p.Layout ).NormalizedBounds )
            .ToList();

        // Taken before RemoveAt so rects lines up with the surviving children after removal.
        var removed = rects[ index ];

        rects.RemoveAt( index );
        ExpandInto( rects, removed );
        
        // Children still hold the original count here, so index still points at the pane being
        // removed.
        var removedVisual = paneContainer.Children[ index ];

        // Overlays are cleared while the removed visual is still attached, before it is detached
        // from the container.
        rootBuilder.RemoveCalloutOverlays( [ removedVisual ] );
        paneContainer.RemoveChild( removedVisual );

        paneContainer.EnsurePanes( rects.Count );
        
        Visual newRoot;
        
        // A lone survivor that fills the container drops its anchored geometry and becomes a plain
        // single pane.
        if( rects.Count == 1 && IsFull( rects[ 0 ] ) )
        {
            paneContainer.EnsureSinglePane();
            paneContainer.Children[ 0 ].Geometry = Geometry.Empty.Instance;
        }
        else
        {
            for( var i = 0; i < rects.Count; i++ )
            {
                paneContainer.Children[ i ].Layout = new Anchored( rects[ i ] );
            }
        }

        newRoot = rootBuilder.Build();

        // Remap hints onto the surviving panes, and drop any hint list anchored to the removed pane.
        var newHints = NavigationHints.Empty;

        for( var i = 0; i < rects.Count; i++ )
        {
            // Skips the removed slot; removing index 1 of three maps new 0 to old 0 and new 1 to
            // old 2.
            var oldIndex = i < index ? i : i + 1;
            var list = composition.NavigationHints.GetList( oldIndex );

            if( list != null )
                newHints = newHints.SetList( i, list );
        }

        var newComposition = composition with
        {
            Root = newRoot,
            NavigationHints = newHints,
            MediaClockDriver = PresentationComposer.ComputeMediaClockDriver( rootBuilder ),
            IsPaneContentLocked = false
        };

        result = newComposition;
        return true;
    }

    private static bool IsFull ( Extent rect ) => PaneContentInset.IsFull( rect );

    // MARK: - Expansion

    private const float Epsilon = 0.001f;

    /// <summary>
    /// Maximum distance between the edge being expanded and a candidate's opposite edge for the
    /// candidate to qualify as "adjacent". Anything farther is treated as not adjacent and left
    /// untouched (so panes that are not touching the removed pane are never modified).
    /// </summary>
    private const float AdjacencyTolerance = 0.03f;

    /// <summary>
    /// Expands the remaining pane rects so they fill the removed pane's space. Prefers the left/right
    /// pair of expanding outwards; falls back to top/bottom when no left/right neighbour qualifies.
    /// Leaves the rects untouched when neither side qualifies (the removed pane had no qualifying
    /// neighbours, e.g. it was isolated).
    /// </summary>
    private static void ExpandInto ( List<Extent> rects, Extent removed )
    {
        // The 20-unit inter-pane gap converted into normalized coordinates, matching the rect
        // space.
        var gap = PaneLayoutHelper.NormalizedGap( 20f );

        var left = QualifyingSide( rects, removed, PaneEdge.Left, gap );
        var right = QualifyingSide( rects, removed, PaneEdge.Right, gap );

        // Horizontal neighbours win; vertical ones are used only when neither left nor right
        // qualifies.
        if( left != null || right != null )
        {
            Expand( rects, removed, left, right, gap, horizontal: true );
            return;
        }

        var above = QualifyingSide( rects, removed, PaneEdge.Above, gap );
        var below = QualifyingSide( rects, removed, PaneEdge.Below, gap );

        if( above != null || below != null )
        {
            Expand( rects, removed, above, below, gap, horizontal: false );
        }
    }

    /// <summary>
    /// Resizes the near panes (adjacent on the minus side) and far panes (adjacent on the plus side)
    /// so that together they take over the removed pane's span (half on each side of its center when
    /// both sides qualify, the whole span otherwise), leaving only a small inter-pane gap.
    /// </summary>
    private static void Expand (
        List<Extent> rects,
        Extent removed,
        List<int>? nearSide,
        List<int>? farSide,
        float gap,
        bool horizontal )
    {
        // With removed centre 0.5 and gap 0.02, the near side grows to 0.49 and the far side
        // starts at 0.51.
        var c = horizontal ? removed.Center.X : removed.Center.Y;

        // If only the near side qualifies, it takes the whole span up to the removed pane's far
        // edge.
        var minus = farSide == null
            ? horizontal ? removed.Right : removed.Bottom
            : c - gap / 2;

        // If only the far side qualifies, it starts at the removed pane's near edge.
        var plus = nearSide == null
            ? horizontal ? removed.Left : removed.Top
            : c + gap / 2;

        if( nearSide != null )
        {
            foreach( var i in nearSide )
            {
                var r = rects[ i ];

                // The near pane keeps its origin and only its right or bottom edge moves.
                rects[ i ] = horizontal
                    ? new Extent( r.X, r.Y, minus - r.X, r.Height )
                    : new Extent( r.X, r.Y, r.Width, minus - r.Y );
            }
        }

        if( farSide != null )
        {
            foreach( var i in farSide )
            {
                var r = rects[ i ];

                // The far pane keeps its right or bottom edge and only its origin moves.
                rects[ i ] = horizontal
                    ? new Extent( plus, r.Y, r.Right - plus, r.Height )
                    : new Extent( r.X, plus, r.Width, r.Bottom - plus );
            }
        }
    }

    /// <summary>
    /// Finds the indexes of the candidates adjacent on the given side of <paramref name="removed"/>.
    /// A candidate qualifies when it is within <see cref="AdjacencyTolerance"/> of that side's edge
    /// and its span on the parallel axis lies within the removed pane's span. The side qualifies only
    /// when the qualifying candidates together cover the removed pane's span, with holes no larger
    /// than two normalized gaps.
    /// </summary>
    private static List<int>? QualifyingSide ( List<Extent> rects, Extent removed, PaneEdge edge, float gap )
    {
        var near = new List<int>();
        var spans = new List<( float lo, float hi )>();

        for( var i = 0; i < rects.Count; i++ )
        {
            var r = rects[ i ];

            var distance = edge switch
            {
                PaneEdge.Left => removed.Left - r.Right,
                PaneEdge.Right => r.Left - removed.Right,
                PaneEdge.Above => removed.Top - r.Bottom,
                PaneEdge.Below => r.Top - removed.Bottom,
                _ => throw new ArgumentOutOfRangeException( nameof( edge ) )
            };

            // Allows overlap up to Epsilon and a gap up to AdjacencyTolerance; anything outside is
            // not a neighbour.
            if( distance < -Epsilon || distance > AdjacencyTolerance )
                continue;

            var (lo, hi) = edge is PaneEdge.Left or PaneEdge.Right
                ? (r.Top, r.Bottom)
                : (r.Left, r.Right);

            var (removedLo, removedHi) = edge is PaneEdge.Left or PaneEdge.Right
                ? (removed.Top, removed.Bottom)
                : (removed.Left, removed.Right);

            // A candidate reaching past the removed pane's span on the other axis would be
            // stretched over space it does not border, so it is excluded.
            if( lo < removedLo - Epsilon || hi > removedHi + Epsilon )
                continue;

            near.Add( i );
            spans.Add( ( lo, hi ) );
        }

        if( near.Count == 0 )
            return null;

        // Holes up to two gaps are tolerated, for example the gaps on both sides of a skipped
        // boundary.
        var maxHole = 2 * gap + Epsilon;

        var (start, end) = edge is PaneEdge.Left or PaneEdge.Right
            ? (removed.Top, removed.Bottom)
            : (removed.Left, removed.Right);

        var coveredUpTo = start;

        // Sorting by lower bound lets a single sweep detect any uncovered hole.
        foreach( var (lo, hi) in spans.OrderBy( s => s.lo ) )
        {
            if( lo - coveredUpTo > maxHole )
                return null;

            coveredUpTo = Math.Max( coveredUpTo, hi );
        }

        // The tail after the last span must also be within tolerance, or the side does not
        // qualify.
        return end - coveredUpTo <= maxHole ? near : null;
    }
}
