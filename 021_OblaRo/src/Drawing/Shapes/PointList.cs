/*
 * Holds an ordered, observable list of points and implements the geometry the shapes rely on:
 * bounds, flipping, clamping, translating, scaling, fitting into a box, removing adjacent
 * duplicates and Douglas-Peucker simplification. Each mutating method builds a new point array
 * inside a notification suspension scope and commits it with one SetItems call, so listeners see
 * one batch per operation. Bounds is cached in _bounds, filled lazily by UpdateBounds and cleared
 * in OnEndChanging after every change batch. Translate, both Scale overloads and FitWithinBounds
 * all pass through TranslateScaleTranslateInternal, which applies an offset, a scale and then a
 * second offset to each point.
 */
using System.Diagnostics.CodeAnalysis;

namespace OblaRo.Drawing.Shapes;

public class PointList : ObservableList<Point>, ICanBeEmpty, ICanTransform<PointList>, IEquivalence
{
    private const float ClipperConversionFactor = 10000000f;
    /// <summary>
    /// Cached bounding box, where null means stale; OnEndChanging clears it and the next read of
    /// Bounds fills it again.
    /// </summary>
    private Extent? _bounds;
    /// <summary>
    /// Starts at Extent.Max; setting a different value clamps the points into the new extent
    /// through Truncate.
    /// </summary>
    private Extent _maxBounds = Extent.Max;

    /// <summary>
    /// AutoDedupeAdjacent is still false while a constructor runs, so CanInsertItem accepts every
    /// incoming point here.
    /// </summary>
    public PointList()
        : base(EqualityComparer<Point>.Default)
    {
        Initialize(ReadOnlyArray<Point>.Empty);
    }

    public PointList(IReadOnlyArray<Point> points)
        : base(EqualityComparer<Point>.Default)
    {
        Initialize(points);
    }

    public PointList(PointList points)
        : base(EqualityComparer<Point>.Default)
    {
        Initialize(points.ReadOnly);
    }

    public Extent Bounds => _bounds ?? UpdateBounds();

    public Extent MaxBounds
    {
        get => _maxBounds;
        private set
        {
            // SetProperty reports whether the value actually changed; an equal value leaves the
            // points and listeners untouched.
            if (!Notifier.SetProperty(ref _maxBounds, value, out Extent oldMaxBounds))
                return;

            // Points are clamped to the new limits before OnPropertyChanged runs.
            Truncate(_maxBounds.Left, _maxBounds.Top, _maxBounds.Right, _maxBounds.Bottom);
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// Only consulted by CanInsertItem on later inserts; turning it on does not dedupe points
    /// already in the list.
    /// </summary>
    public bool AutoDedupeAdjacent { get; set; }

    public override string ToString()
    {
        if (IsEmpty)
            return $"{{Empty {GetType().Name}}}";

        // Shows the first two points and then the last, with an ellipsis when middle points are
        // skipped. Five points give {x0,y0 x1,y1 … x4,y4}, and three points are all shown without
        // an ellipsis; coordinates use invariant culture with up to three decimals.
        List<string> tokens = new();
        IReadOnlyArray<Point> readOnly = ReadOnly;
        tokens.AddRange(readOnly
            .Take(2)
            .Select(p => $"{p.X.ToStringInvariant("0.###")},{p.Y.ToStringInvariant("0.###")}"));

        if (readOnly.Count > 2)
        {
            if (readOnly.Count > 3)
                tokens.Add("…");

            Point last = readOnly.LastOrDefault();
            tokens.Add($"{last.X.ToStringInvariant("0.###")},{last.Y.ToStringInvariant("0.###")}");
        }

        return $"{{{String.Join(" ", tokens)}}}";
    }

    private void Initialize(IReadOnlyArray<Point> points)
    {
        AddRange(points);
    }

    // NOTE: Keep this as virtual so derived instances will create a new instance of their own type
    public virtual PointList Clone(bool deepCopy = false)
    {
        return new PointList(ReadOnly);
    }

    public override bool IsEquivalent(object? other, Tolerance tolerance)
    {
        // Any object that is not a PointList, including null, is never equivalent.
        if (other is not PointList path)
            return false;

        if (IsEmpty && path.IsEmpty)
            return true;

        return ReadOnly.IsSequenceEquivalent(path.ReadOnly, tolerance);
    }

    public bool Flip(bool horizontally, bool vertically)
    {
        if (!horizontally && !vertically) return false; // fast path

        // The scope is taken before the count check, so reading Bounds and the final SetItems
        // share one suspension scope.
        using var ns = BeginNotifySuspensionScopeLocked();

        // An empty list or a single point reports no change.
        if (Count <= 1) return false;

        // Mirroring is about the bounding box, so the box itself stays in place: x' = xMax + xMin
        // - x. With bounds from 0 to 10, x = 2 maps to 8 and x = 10 maps to 0.
        float xMin = Bounds.Left;
        float yMin = Bounds.Top;
        float xMax = Bounds.Right;
        float yMax = Bounds.Bottom;

        Point[] points = new Point[Count];
        for (var i = 0; i < points.Length; i++)
        {
            Point src = this[i];

            float x = src.X;
            float y = src.Y;

            if (horizontally)
                x = xMax - (x - xMin);

            if (vertically)
                y = yMax - (y - yMin);

            points[i] = new Point(x, y);
        }

        // if the points are flipped (mirrored) in both axis then we have effectively rotated
        // the list 180 degrees, so we need to reverse the order of the Points too.
        if (horizontally && vertically)
        {
            points = Enumerable.Reverse(points).ToArray();
        }

        // SetItems' result is returned, telling the caller whether the list changed.
        return SetItems(points.ToReadOnly());
    }

    public PointList Transform(ITransform matrix)
    {
        // Leaves this list untouched and returns a new PointList holding the transformed points.
        return new PointList(matrix.Transform(ReadOnly).ToReadOnly());
    }

    public bool Truncate(float minX, float minY, float maxX, float maxY)
    {
        // These guards range-check each limit against its counterpart on the same axis before any
        // work is done.
        Guard.IsBetween(float.MinValue, maxX, minX);
        Guard.IsBetween(float.MinValue, maxY, minY);
        Guard.IsBetween(minX, float.MaxValue, maxX);
        Guard.IsBetween(minY, float.MaxValue, maxY);

        // When the current bounds already lie inside the limits, every point is in range, so
        // nothing is copied and false is returned.
        Extent bounds = Bounds;
        if (bounds.Left >= minX &&
            bounds.Top >= minY &&
            bounds.Right <= maxX &&
            bounds.Bottom <= maxY)
            return false;

        using var ns = BeginNotifySuspensionScopeLocked();

        Point[] newPoints = new Point[Count];
        for (var i = 0; i < newPoints.Length; i++)
        {
            Point p = this[i];
            // Each coordinate is constrained independently to its axis range; point order and
            // count stay the same.
            newPoints[i] = new Point(p.X.Constrain(minX, maxX), p.Y.Constrain(minY, maxY));
        }

        return SetItems(newPoints.ToReadOnly());
    }

    /// <summary>
    ///     Translates (moves) all points in by the specified offset
    /// </summary>
    /// <param name="offset">offset to translate by</param>
    /// <param name="constraint">If specified, the translation will be constrained to these bounds</param>
    /// <returns>true when there was a change in the points</returns>
    public bool Translate(ref Vector offset, Extent? constraint = null)
    {
        using var ns = BeginNotifySuspensionScopeLocked();

        // The ref offset lets the caller see the movement actually applied after the constraint
        // adjusts it.
        if (constraint != null)
        {
            var bounds = Bounds;

            float x = offset.X;
            float y = offset.Y;

            // x is constrained
            if (bounds.Width <= constraint.Value.Width)
            {
                // With bounds Left 5 and Width 10 inside a constraint from 0 to 20, an offset X of
                // -8 would put Left at -3, so x becomes -5; an offset X of 8 would put Right at
                // 23, so x becomes 5.
                if (bounds.Left + offset.X < constraint.Value.Left)
                {
                    x = constraint.Value.Left - bounds.Left;
                }
                else if (bounds.Right + offset.X > constraint.Value.Right)
                {
                    x = constraint.Value.Right - bounds.Right;
                }
            }
            else
            {
                // A shape wider than the constraint cannot fit, so its horizontal movement is
                // cancelled.
                x = 0;
            }

            // y is constrained
            if (bounds.Height <= constraint.Value.Height)
            {
                if (bounds.Top + offset.Y < constraint.Value.Top)
                {
                    y = constraint.Value.Top - bounds.Top;
                }
                else if (bounds.Bottom + offset.Y > constraint.Value.Bottom)
                {
                    y = constraint.Value.Bottom - bounds.Bottom;
                }
            }
            else
            {
                // Likewise, a shape taller than the constraint gets no vertical movement.
                y = 0;
            }

            // The offset is rewritten only when the adjusted value differs from the request beyond
            // tolerance.
            if (!x.IsEquivalent(offset.X) || !y.IsEquivalent(offset.Y))
                offset = new Vector(x, y);
        }

        // A pure translation: identity scale and a zero second offset.
        return TranslateScaleTranslateInternal(offset, new Vector(1, 1), new Vector(0, 0));
    }

    public bool Scale(Vector scale)
    {
        using var ns = BeginNotifySuspensionScopeLocked();
        // Scaling is about the origin (0,0), not about the shape's bounds, so a shape away from
        // the origin also moves.
        return TranslateScaleTranslateInternal(new Vector(0, 0), scale, new Vector(0, 0));
    }

    public bool Scale(float scale)
    {
        using var ns = BeginNotifySuspensionScopeLocked();
        return TranslateScaleTranslateInternal(new Vector(0, 0), new Vector(scale, scale), new Vector(0, 0));
    }

    public bool FitWithinBounds(Extent bounds, bool maintainAspectRatio = false)
    {
        Guard.IsNotNullOrEmpty(bounds);

        using var ns = BeginNotifySuspensionScopeLocked();

        // An empty list has no bounds to fit, so it reports no change.
        if (IsEmpty)
            return false;

        Extent shapeBounds = Bounds;
        if (shapeBounds.IsEquivalent(bounds))
            return false;

        float oldWidth = shapeBounds.Width;
        float oldHeight = shapeBounds.Height;
        float newWidth = bounds.Width;
        float newHeight = bounds.Height;
        // A shape with zero width or height, such as a horizontal or vertical line, fails these
        // guards instead of returning false.
        Guard.IsGreaterThanAndNotEquivalent(oldWidth, nameof(oldWidth), 0f);
        Guard.IsGreaterThanAndNotEquivalent(oldHeight, nameof(oldHeight), 0f);

        // A target with no positive width or height leaves the points unchanged.
        if (newWidth.IsLessThanOrEquivalent(0f) || newHeight.IsLessThanOrEquivalent(0f))
            return false;

        float scaleX = newWidth / oldWidth;
        float scaleY = newHeight / oldHeight;

        if (maintainAspectRatio)
        {
            // Using the smaller ratio keeps the aspect ratio while still fitting inside the target
            // on both axes.
            scaleX = scaleY = Math.Min(scaleX, scaleY);
        }

        // Points are shifted so the old top-left sits at the origin, then scaled, then shifted so
        // the scaled shape is centred in the target. Fitting bounds (10,10,20,10) into
        // (0,0,100,100) with the aspect ratio kept uses scale 5 and offset2 (0,25), giving (0,25)
        // to (100,75); without it the scales are 5 and 10 and offset2 is (0,0).
        var offset1 = new Vector(shapeBounds.X, shapeBounds.Y);
        var scaleV = new Vector(scaleX, scaleY);
        var offset2 = new Vector(
            bounds.X + ((newWidth / 2) - ((scaleX * oldWidth) / 2)),
            bounds.Y + ((newHeight / 2) - ((scaleY * oldHeight) / 2))
        );

        return TranslateScaleTranslateInternal(-offset1, scaleV, offset2);
    }

    public void DedupeContiguous(bool isClosed = false)
    {
        // Uses the default offset tolerance.
        DedupeContiguous(isClosed, Tolerance.DefaultOffset);
    }

    public void DedupeContiguous(bool isClosed, Tolerance tolerance)
    {
        using var ns = BeginNotifySuspensionScopeLocked();

        // Works on a copy so the list only changes through the single SetItems below.
        var simplifiedPoints = new List<Point>(this);

        // keep a point on if it is the first or last
        // if a point is equal to the point immidately to its left, remove it (this point)
        // Determine how the current point relates to the previous one

        // start on the item after the first and stop on the last one
        for (var i = 1; i < simplifiedPoints.Count - 1; i++)
            if (simplifiedPoints[i - 1].IsEquivalent(simplifiedPoints[i], tolerance))
            {
                // After a removal, i steps back so the next point is compared with the same
                // predecessor: A A A B becomes A B. The loop bound is re-read on each pass and
                // never reaches the last index, so A B B keeps its final B.
                simplifiedPoints.RemoveAt(i);
                i--;
            }

        // For a closed path, the final point is dropped when it matches the first point.
        if (isClosed && simplifiedPoints.Count > 1)
            if (simplifiedPoints.First().IsEquivalent(simplifiedPoints.Last(), tolerance))
                simplifiedPoints.RemoveAt(simplifiedPoints.Count - 1);

        // An unchanged count means nothing was removed, so no change is committed.
        if (simplifiedPoints.Count == Count)
            return;

        SetItems(simplifiedPoints.ToReadOnly());
    }

    public void Simplify()
    {
        Simplify(Tolerance.DefaultOffset);
    }

    public void Simplify(Tolerance tolerance)
    {
        using var ns = BeginNotifySuspensionScopeLocked();

        // With fewer than three points there is no middle point to drop.
        if (Count < 3)
            return;

        // The recursion indexes this copy, not the live list.
        PointList newPoints = new(this);

        var start = 0;
        var end = newPoints.Count - 1;

        // Both original end indices are recorded before end is adjusted, so the first and last
        // points always survive.
        List<int>? pointIndexsToKeep = new() { start, end };

        // If the ends are the same just don't use the end point
        while (end > start && newPoints[start].IsEquivalent(newPoints[end]))
            end--;

        DouglasPeuckerReduction(newPoints, start, end, tolerance, ref pointIndexsToKeep);

        List<Point>? simplifiedPoints = new();
        // Indices are added in recursion order, so sorting restores the original point order.
        pointIndexsToKeep.Sort();
        pointIndexsToKeep.ForEach(i => simplifiedPoints.Add(newPoints[i]));

        if (simplifiedPoints.Count == Count)
            return;

        SetItems(simplifiedPoints.ToReadOnly());
    }

    protected sealed override bool CanInsertItem(Point item, int index)
    {
        // this only matters if there are points in the list
        IReadOnlyArray<Point> readOnly = ReadOnly;
        // With an empty list, or with auto-dedupe off, every insert is accepted.
        if (readOnly.Count == 0 || !AutoDedupeAdjacent)
            return true;

        // The new point is checked against the point before the index and the point it will push
        // forward. In [A, B], inserting B at index 1 is rejected because readOnly[1] is B, and
        // inserting A at 1 is rejected because readOnly[0] is A.
        if (index > 0 && ItemsMatch(item, readOnly[index - 1]))
            return false;

        // if guaranteed to be an insert or an append, which
        // allows us to compare to the item the insert will equal
        // once the insert is completed
        if (index < Count && ItemsMatch(item, readOnly[index]))
            return false;

        return true;
    }

    protected override void OnEndChanging(ICollectionChanges<Point> changes)
    {
        // Every committed change batch invalidates the cached bounds before the base class runs.
        _bounds = null;
        base.OnEndChanging(changes);
    }

    /// <summary>
    /// Applies beginOffset, the per-axis scale and endOffset to every point, in that order; any
    /// step equal to identity is skipped.
    /// </summary>
    private bool TranslateScaleTranslateInternal(Vector beginOffset, Vector scale, Vector endOffset)
    {
        bool beginNonZero = !beginOffset.IsEquivalentToZeroVector();
        bool scaleNonIdentity = !scale.IsEquivalent(new Vector(1, 1));
        bool endNonZero = !endOffset.IsEquivalentToZeroVector();

        // NaN or infinite inputs are rejected here, even when the list is empty.
        Guard.IsFalse(beginOffset.IsNaN());
        Guard.IsFalse(beginOffset.IsInfinity());
        Guard.IsFalse(scale.IsNaN());
        Guard.IsFalse(scale.IsInfinity());
        Guard.IsFalse(endOffset.IsNaN());
        Guard.IsFalse(endOffset.IsInfinity());

        // When the list is empty or all three steps are identities, false is returned without
        // touching the list.
        if (Count == 0 || (!beginNonZero && !endNonZero && !scaleNonIdentity))
            return false;

        var points = new Point[Count];
        for (var i = 0; i < points.Length; i++)
        {
            Point current = this[i];

            if (beginNonZero)
            {
                current += beginOffset;
            }

            if (scaleNonIdentity)
            {
                current *= scale;
            }

            if (endNonZero)
            {
                current += endOffset;
            }

            points[i] = current;
        }

        return SetItems(points.AsReadOnlyArray());
    }

    private Extent UpdateBounds()
    {
        // Stores the computed extent in _bounds so later reads of Bounds skip the scan.
        return (_bounds = CreateBounds()).Value;

        Extent CreateBounds()
        {
            if (IsEmpty)
                return new Extent(0, 0, 0, 0);

            float minX = float.MaxValue;
            float minY = float.MaxValue;
            float maxX = float.MinValue;
            float maxY = float.MinValue;

            using var ns = BeginNotifySuspensionScopeLocked();

            foreach (Point point in this)
            {
                if (point.X < minX) minX = point.X;
                if (point.Y < minY) minY = point.Y;
                if (point.X > maxX) maxX = point.X;
                if (point.Y > maxY) maxY = point.Y;
            }

            // Built from the minimum X and Y plus width and height: points (1,2) and (4,7) give
            // (1,2,3,5).
            return new Extent(minX, minY, Math.Max(0, maxX - minX), Math.Max(0, maxY - minY));
        }
    }

    ///firstPoint - first index into the points vector
    ///lastPoint-last index into the points vector
    private static void DouglasPeuckerReduction(IList<Point> points, int firstPoint, int lastPoint
        , Tolerance tolerance
        , ref List<int> pointIndexsToKeep)
    {
        // Finds the point farthest from the line through firstPoint and lastPoint. If that
        // distance exceeds the tolerance, the point is kept and both halves are reduced
        // recursively; otherwise every point between the two ends is dropped.
        var maxDistance = 0f;
        var index = 0;
        var i = firstPoint;
        for (i = firstPoint; i < lastPoint; ++i)
        {
            //get the distance
            float sqrDist = PerpendicularDistance
                (points[firstPoint], points[lastPoint], points[i]);
            if (sqrDist > maxDistance)
            {
                maxDistance = sqrDist;
                index = i;
            }
        }

        // index stays 0 when no point has a positive distance, which ends the recursion for this
        // span.
        if (!tolerance.AreWithinTolerance(0f, maxDistance) && index != 0)
        {
            pointIndexsToKeep.Add(index);
            DouglasPeuckerReduction(points, firstPoint, index, tolerance, ref pointIndexsToKeep);
            DouglasPeuckerReduction(points, index, lastPoint, tolerance, ref pointIndexsToKeep);
        }
    }

    /// <summary>
    ///     Given a line with coordinates 'lineStart' and 'lineEnd' and the
    ///     point 'point' it returns the perpendicular distance from the point
    ///     to the line.
    ///     If the distance is zero, then the point lies on the line.
    /// </summary>
    private static float PerpendicularDistance(Point lineStart, Point lineEnd, Point point)
    {
        // Triangle area comes from the shoelace formula, and the height over the base line is 2 ×
        // area / base. A line from (0,0) to (4,0) and the point (2,3) give area 6, base 4 and
        // distance 3.
        float area = Math.Abs(0.5f *
                              (
                                  lineStart.X * lineEnd.Y + lineEnd.X * point.Y + point.X * lineStart.Y -
                                  lineEnd.X * lineStart.Y - point.X * lineEnd.Y -
                                  lineStart.X * point.Y
                              ));
        float bottom = (float)Math.Sqrt(Math.Pow(lineStart.X - lineEnd.X, 2) +
                                        Math.Pow(lineStart.Y - lineEnd.Y, 2));
        return area / bottom * 2;
    }
}
