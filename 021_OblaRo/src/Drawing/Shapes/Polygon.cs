/*
 * Closed freeform shape with a convex-hull builder. CreateConvexHull first culls points lying
 * strictly inside a box spanned by the four diagonal extreme points (HullCull, TryGetMinMaxBox,
 * GetMinMaxCorners). It then walks the remaining points as a gift-wrapping march: starting from
 * the point with the smallest Y, it repeatedly takes the candidate whose AngleValue pseudo-angle
 * is smallest but not below the previous step's angle. The walk stops when the direction back to
 * the start comes no later than the best candidate.
 */
using System.Diagnostics.CodeAnalysis;

namespace OblaRo.Drawing.Shapes;

public class Polygon : FreeformShape<Polygon>
{
    public Polygon()
    {
    }

    public Polygon(Point point1, Point point2)
        : base(point1, point2)
    {
    }

    public Polygon(IReadOnlyArray<Point> points)
        : base(points)
    {
    }

    public Polygon(PointList points)
        : base(points.ReadOnly)
    {
    }

    /// <summary>
    /// Reported as closed regardless of the points given.
    /// </summary>
    public override bool IsClosed => true;

    public static Polygon CreateConvexHull(params Shape[] shapes)
    {
        // Builds a read-only array from the shapes' Points and delegates to the overload below.
        return CreateConvexHull(ReadOnlyArray.Create(shapes.SelectToArray(s => s.Points)));
    }

    public static Polygon CreateConvexHull(IReadOnlyArray<Point> p)
    {
        // ensures that the 'p' array is cleaned of points in the middle

        List<Point>? work = HullCull(p);

        // find the first point
        Point start = work[0];

        // The start is the point with the smallest Y, with ties broken by smallest X, so it is an
        // extreme point of the set and lies on the hull.
        foreach (Point item in work)
        {
            if (item.Y < start.Y || (item.Y.IsEquivalent(start.Y) && item.X < start.X))
            {
                start = item;
            }
        }

        PointList? convexHull = new() { start };
        work.Remove(start);
        var previousAngle = 0f;

        while (work.Count != 0)
        {
            float curX = convexHull[^1].X;
            float curY = convexHull[^1].Y;
            start = work[0];
            // 3600 exceeds any angle AngleValue returns for distinct points, so any eligible
            // candidate replaces it.
            float minAngle = 3600f;

            foreach (Point item in work)
            {
                float tillAngle = AngleValue(curX, curY, item.X, item.Y);
                // Accepting only angles at or above the previous step's angle keeps the walk
                // turning one way around the hull.
                if (tillAngle >= previousAngle && minAngle > tillAngle)
                {
                    minAngle = tillAngle;
                    start = item;
                }
            }

            float closingAngle = AngleValue(curX, curY, convexHull[0].X, convexHull[0].Y);
            // When the direction back to the first hull point comes no later than the best
            // candidate, the hull is closed and the remaining points are left out.
            if (closingAngle >= previousAngle && minAngle >= closingAngle)
            {
                break;
            }

            convexHull.Add(start);
            work.Remove(start);
            previousAngle = minAngle;
        }

        return new Polygon(convexHull);
    }

    /// <summary>
    /// Returns a pseudo-angle from 0 to 360 that orders directions like the true angle without
    /// trigonometry: diffY / (|dx| + |dy|) is mapped by quadrant into the range 0 to 4 and
    /// multiplied by 90. Direction (1,0) gives 0, (0,1) gives 90, (-1,0) gives 180 and (0,-1) gives
    /// 270.
    /// </summary>
    private static float AngleValue(float x1, float y1, float x2, float y2)
    {
        const float c_MaxAngleValue = 360.0f; // max angle value in 2 quad sys

        float diffX = x2 - x1;
        float diffXAbs = Math.Abs(diffX);

        float diffY = y2 - y1;
        float diffYAbs = Math.Abs(diffY);

        float res;
        if (diffXAbs.IsEquivalent(-diffYAbs))
        {
            // When both differences are near zero, the division would be by zero; 40 maps to 3600
            // when neither quadrant adjustment below applies.
            res = 40f;
        }
        else
        {
            res = diffY / (diffXAbs + diffYAbs);
        }

        if (diffX < 0)
        {
            res = 2 - res;
        }
        else if (diffY < 0)
        {
            res = 4 + res;
        }

        return res * c_MaxAngleValue / 4;
    }

    private static void GetMinMaxCorners(IEnumerable<Point> points,
        ref Point ul, ref Point ur, ref Point ll, ref Point lr)
    {
        // First() throws on an empty sequence, so the hull needs at least one point.
        ul = points.First();
        ur = ul;
        ll = ul;
        lr = ul;

        foreach (Point q in points)
        {
            // Each corner is the point that is extreme along a diagonal: ul minimises x + y, ur
            // maximises x - y, ll maximises y - x and lr maximises x + y.
            if (-q.X - q.Y > -ul.X - ul.Y)
                ul = q;

            if (q.X - q.Y > ur.X - ur.Y)
                ur = q;

            if (-q.X + q.Y > -ll.X + ll.Y)
                ll = q;

            if (q.X + q.Y > lr.X + lr.Y)
                lr = q;
        }
    }

    private static List<Point> HullCull(IEnumerable<Point> points)
    {
        float x = 0;
        float y = 0;
        float width = 0;
        float height = 0;

        List<Point>? work = new();
        if (!TryGetMinMaxBox(points, ref x, ref y, ref width, ref height))
        {
            work.AddRange(points);
            return work;
        }

        // Points strictly inside the box cannot be hull vertices, so only points on or outside its
        // edges are kept.
        foreach (Point p in points)
        {
            // check boarders
            if (p.X <= x || p.X >= x + width || p.Y <= y || p.Y >= y + height)
            {
                work.Add(p);
            }
        }

        return work;
    }

    private static bool TryGetMinMaxBox(IEnumerable<Point> points,
        ref float x, ref float y, ref float width, ref float height)
    {
        Point UL = default;
        Point UR = default;
        Point LL = default;
        Point LR = default;

        GetMinMaxCorners(points, ref UL, ref UR, ref LL, ref LR);

        float l = UL.X;
        float t = UL.Y;
        float r = UR.X;
        // The box takes the innermost edges: left is the larger X of ul and ll, top the larger Y
        // of ul and ur, right the smaller X of ur and lr, and bottom the smaller Y of lr and ll.
        if (l < LL.X)
        {
            l = LL.X;
        }

        if (t < UR.Y)
        {
            t = UR.Y;
        }

        if (r > LR.X)
        {
            r = LR.X;
        }

        float b = LR.Y;
        if (b > LL.Y)
        {
            b = LL.Y;
        }

        float w = r - l;
        float h = b - t;

        // A negative width or height means the corners enclose no box, so the caller falls back to
        // keeping all points.
        if (w >= 0 && h >= 0)
        {
            x = l;
            y = t;
            width = w;
            height = h;

            return true;
        }

        return false;
    }
}
