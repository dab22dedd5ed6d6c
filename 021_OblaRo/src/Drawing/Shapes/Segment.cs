using System;
using OblaRo.Extensions;
using OblaRo.Spatial;

namespace OblaRo.Drawing.Shapes;

public partial struct Segment(Point begin, Point end) : IEquivalence
{
    public readonly Point Begin = begin;
    public readonly Point End = end;

    public readonly float DistanceToPoint(Point p)
    {
        Vector d = End - Begin;
        Vector v = p - Begin;
        // Signed perpendicular distance to the infinite line; the sign tells which side p lies on.
        return d.Cross(v) / d.Length;
    }

    public readonly bool IsIntersecting(Segment s, bool includeEndpoints = true)
    {
        Vector a = End - Begin, b = s.End - s.Begin;
        float cross = a.Cross(b);

        // Parallel and colinear segments count as not intersecting, even when they overlap.
        if (cross.Equals(0)) return false; // parallel or colinear lines don't intersect

        // t is on a, u is on b
        float t = ((Begin - s.Begin).Cross(a)) / -cross;
        float u = ((s.Begin - Begin).Cross(b)) / cross;

        // if they're connected, it's fine through (still requires cross to be not 0 which it isn't)
        if (includeEndpoints) return t is >= 0 and <= 1 && u is >= 0 and <= 1;

        return t is > 0 and < 1 && u is > 0 and < 1;
    }

    public bool TryGetIntersection(Segment s, out Point intersection)
    {
        // Endpoints are included here, so segments that only touch still yield a point.
        // Point.Origin is returned otherwise.
        if (!IsIntersecting(s))
        {
            intersection = Point.Origin;
            return false;
        }

        Vector a = End - Begin, b = s.End - s.Begin;
        float cross = a.Cross(b);

        // if they're connected, it's fine through (still requires cross to be not 0 which it isn't)
        float u = ((s.Begin - Begin).Cross(b)) / cross;
        intersection = Begin + new Point(u * a.X, u * a.Y);
        return true;
    }

    public readonly bool IsPointInSegment(Point p)
    {
        Vector e = End - Begin;
        Vector vd = p - Begin;

        float t = vd.X * e.X + vd.Y * e.Y;
        if (t < 0 || t > e.X * e.X + e.Y * e.Y) return false;

        // vertical
        if (vd.X == 0 && e.X == 0) return true;
        // horizontal
        if (vd.Y == 0 && e.Y == 0) return true;

        float xid = vd.X / e.X;
        float yid = vd.Y / e.Y;
        // Compares the two axis ratios, so equal ratios mean p is colinear.
        return Math.Abs(xid - yid) < 1e-05f;
    }

    public bool IsEquivalent(object other)
    {
        return IsEquivalent(other, Tolerance.DefaultOffset);
    }

    public override readonly bool Equals(object? obj)
    {
        return obj is Segment s1 && Equals(this, s1);
    }

    public static Segment Empty { get; }

    public static bool operator ==(Segment x, Segment y)
    {
        return Equals(x, y);
    }

    public static bool operator !=(Segment x, Segment y)
    {
        return !Equals(x, y);
    }
}
