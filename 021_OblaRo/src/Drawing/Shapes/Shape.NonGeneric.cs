namespace OblaRo.Drawing.Shapes;

/// <summary>
///   Represents a collection of <see cref="Point"/>'s which can
///   be drawn to a <see cref="Canvas"/>.
/// </summary>
public abstract class Shape : PlatformBase<Shape>, ISerializable
{
   private readonly IDataFieldProvider _fieldProvider;

   /// <summary>
   ///   Initializes a <see cref="Shape"/> object.
   /// </summary>
   public Shape()
      : this(points: ReadOnlyArray<Point>.Empty) { }

   /// <summary>
   ///   Initializes a <see cref="Shape"/> object.
   /// </summary>
   protected Shape(IReadOnlyArray<Point> points)
   {
      // The point list is built before the field provider, and every change to it is forwarded to
      // this shape's OnChanged through ShapePointList.
      PointsInternal = new ShapePointList(this, points);
      // Fields are collected for the runtime type. Because FillSerializableFields is virtual,
      // derived shapes add their own fields on top of Path.
      _fieldProvider = DataFieldProvider.Create(GetType(), DataObjectType.Shape, FillSerializableFields);
   }

   /// <summary>
   ///   Raised when some change is about to occur to this shape.
   /// </summary>
   public event EventHandler? Changing;

   /// <summary>
   ///    Copies the properties of this object to the
   ///    <paramref name="destination"/> object.
   /// </summary>
   ///
   /// <param name="destination">
   ///    The destination object to copy the properties of this object.
   /// </param>
   /// <param name="copyPlatformInstanceReference">
   ///   Determines whether to copy the platform instance reference.
   /// </param>
   /// <param name="deepCopy">
   ///   True to copy child references deeply; otherwise, false to copy child references shallowely.
   /// </param>
   public override void CopyTo(Shape destination, bool copyPlatformInstanceReference, bool deepCopy = false)
   {
      base.CopyTo(destination, copyPlatformInstanceReference, deepCopy);
      // Serializable field values, including Path, are copied after the base copy. The destination
      // therefore takes its points from this shape's fields.
      _fieldProvider.CopyValues(this, destination, deepCopy, false);
   }

   /// <summary>
   ///   Truncates the shape against its bounds.
   /// </summary>
   public bool Truncate(Extent bounds)
   {
      // A shape whose bounds have zero size is left untouched, and the method reports no change.
      if (Size.IsEquivalentToZero())
      {
         return false;
      }
      return PointsInternal.Truncate(bounds.Left, bounds.Top, bounds.Right, bounds.Bottom);
   }

   /// <summary>
   ///   Truncates the shape against its bounds.
   /// </summary>
   public bool Truncate(float minX, float minY, float maxX, float maxY)
   {
      if (Size.IsEquivalentToZero())
      {
         return false;
      }
      return PointsInternal.Truncate(minX, minY, maxX, maxY);
   }

   /// <summary>
   ///   Returns the string representation of this object.
   /// </summary>
   /// <returns>
   ///   A human readable string that represents of this object.
   /// </returns>
   public override string ToString()
   {
      if (Size.IsEquivalentToZero())
      {
         return "{Empty " + GetType().Name + "}";
      }
      return this.ToDiagnostic(PointsInternal);
   }

   /// <summary>
   ///   Flips this shape within its own bounds over an axis.
   /// </summary>
   public virtual bool Flip(bool horizontally, bool vertically)
   {
      return PointsInternal.Flip(horizontally, vertically);
   }

   /// <summary>
   ///   Tries to add a point to the end of this shape.
   /// </summary>
   public bool TryAdd(Point item)
   {
      return PointsInternal.TryAdd(item);
   }

   /// <summary>
   ///   Tries to insert a point into this shape at the given index.
   /// </summary>
   public bool TryInsert(int index, Point item)
   {
      // Count must be below MaxCount before inserting, so the shape can never grow past its limit.
      // The index must also lie below MaxCount.
      Guard.IsBetween(MinCount, MaxCount - 1, Count, nameof(Count));
      Guard.IsBetween(0, MaxCount - 1, index, nameof(index));
      return PointsInternal.TryInsert(index, item);
   }

   /// <summary>
   ///    Determines if the other object is equivalent to this object.
   /// </summary>
   public override bool IsEquivalent(object? other, Tolerance tolerance)
   {
      if (other is not Shape objShape)
      {
         return false;
      }
      // Emptiness comes from the bounds, not the point count. Two empty shapes are equivalent
      // whatever points they hold.
      if (IsEmpty != objShape.IsEmpty)
      {
         return false;
      }
      if (IsEmpty && objShape.IsEmpty)
      {
         return true;
      }
      return PointsInternal.IsEquivalent(objShape.PointsInternal, tolerance);
   }

   /// <summary>
   ///   Moves the point at <paramref name="index"/>, optionally constraining
   ///   it to a horizontal, vertical or diagonal angle from the previous point.
   /// </summary>
   /// <returns>
   ///   True if the point was changed; otherwise, false.
   /// </returns>
   public virtual bool Contrain(ref int index, Point point, bool isAngleConstraintPreferred = false)
   {
      Guard.IsBetween(0, Count - 1, index, nameof(index));
      // Notifications are suspended while the point is adjusted. The assignment and OnChanged are
      // then reported as one change.
      using (BeginNotifySuspensionScopeLocked(false))
      {
         if (PointsInternal[index].IsEquivalent(point))
         {
            return false;
         }
         if (isAngleConstraintPreferred)
         {
            // Index 0 wraps to the last point. With a single point the previous index equals the
            // index, so no constraint applies.
            int previousIndex = index > 0 ? index - 1 : PointsInternal.Count - 1;
            if (previousIndex != index)
            {
               Point previous = this[previousIndex];
               // An offset ratio of 0.5 or less keeps the previous X (a vertical line). A ratio of
               // 2 or more keeps the previous Y (a horizontal line). Anything between snaps to a
               // 45 degree diagonal.
               Aspect aspect = new Aspect((Size)(previous - point));
               if (aspect.Ratio <= 0.5f)
               {
                  point = new Point(previous.X, point.Y);
               }
               else if (aspect.Ratio >= 2f)
               {
                  point = new Point(point.X, previous.Y);
               }
               else
               {
                  float deltaX = point.X - previous.X;
                  float deltaY = point.Y - previous.Y;
                  float signX = deltaX / Math.Abs(deltaX);
                  float signY = deltaY / Math.Abs(deltaY);
                  // The shorter delta sets the diagonal length. Example: previous (0,0) and point
                  // (3,4) give distance 3, so the point becomes (3,3).
                  float distance = Math.Min(Math.Abs(deltaX), Math.Abs(deltaY));
                  point = new Point(previous.X + distance * signX, previous.Y + distance * signY);
               }
            }
         }
         PointsInternal[index] = point;
         OnChanged();
      }
      return true;
   }

   /// <summary>
   ///   Sets the point at <paramref name="index"/>, optionally constraining
   ///   it to an angle from a neighbouring point and snapping it to the other neighbour.
   /// </summary>
   /// <returns>
   ///   True if the point was changed; otherwise, false.
   /// </returns>
   public virtual bool SetPoint(ref int index, Point point, bool isAngleConstraintPreferred = false, Vector? snapPadding = null)
   {
      Guard.IsBetween(0, Count - 1, index, nameof(index));
      using (BeginNotifySuspensionScopeLocked(false))
      {
         if (PointsInternal[index].IsEquivalent(point))
         {
            return false;
         }
         if (isAngleConstraintPreferred)
         {
            int count = PointsInternal.Count;
            // Both neighbours wrap around the ends, so the first and last points count as
            // neighbours of each other.
            int previousIndex = index > 0 ? index - 1 : count - 1;
            int nextIndex = index < count - 1 ? index + 1 : 0;
            int constrainIndex = -1;
            int snapIndex = -1;

            if (previousIndex != index && nextIndex != index)
            {
               Point previous = this[previousIndex];
               Point next = this[nextIndex];
               Vector toPrevious = previous - point;
               Vector fromNext = point - next;
               float previousRatio = toPrevious.Aspect.Ratio;
               float nextRatio = fromNext.Aspect.Ratio;
               // Skew folds the ratio into the range 0 to 1. A value near 0 means the segment is
               // nearly axis-aligned, and 1 means exactly diagonal. Example: ratio 4 gives skew
               // 0.25.
               float previousSkew = previousRatio > 1f ? 1f / previousRatio : previousRatio;
               float nextSkew = nextRatio > 1f ? 1f / nextRatio : nextRatio;
               float previousWeight = previousSkew;
               float nextWeight = nextSkew;
               // The shorter segment's skew is scaled down by the length ratio. Example: lengths 2
               // and 8 multiply the previous weight by 0.25.
               if (toPrevious.Length < fromNext.Length)
               {
                  previousWeight *= toPrevious.Length / fromNext.Length;
               }
               else
               {
                  nextWeight *= fromNext.Length / toPrevious.Length;
               }

               // The neighbour with the lower weight is constrained when its skew is at most 0.5,
               // and the other neighbour becomes the snap target. Otherwise the neighbour with the
               // larger skew is constrained.
               if (previousWeight < nextWeight && previousSkew <= 0.5f)
               {
                  constrainIndex = previousIndex;
                  snapIndex = nextIndex;
               }
               else if (nextWeight < previousWeight && nextSkew <= 0.5f)
               {
                  constrainIndex = nextIndex;
                  snapIndex = previousIndex;
               }
               else if (previousSkew > nextSkew)
               {
                  constrainIndex = previousIndex;
                  snapIndex = nextIndex;
               }
               else
               {
                  constrainIndex = nextIndex;
                  snapIndex = previousIndex;
               }
            }
            else if (previousIndex != index)
            {
               constrainIndex = previousIndex;
            }
            else if (nextIndex != index)
            {
               constrainIndex = nextIndex;
            }

            // The same three-way rule as Contrain is applied against the chosen anchor. The
            // diagonal candidate is used only when it is valid; otherwise the unconstrained point
            // stays.
            if (constrainIndex >= 0)
            {
               Point anchor = this[constrainIndex];
               Vector offset = anchor - point;
               if (offset.Aspect.Ratio <= 0.5f)
               {
                  point = new Point(anchor.X, point.Y);
               }
               else if (offset.Aspect.Ratio >= 2f)
               {
                  point = new Point(point.X, anchor.Y);
               }
               else
               {
                  float deltaX = point.X - anchor.X;
                  float deltaY = point.Y - anchor.Y;
                  float signX = deltaX / Math.Abs(deltaX);
                  float signY = deltaY / Math.Abs(deltaY);
                  float distance = Math.Min(Math.Abs(deltaX), Math.Abs(deltaY));
                  Point candidate = new Point(anchor.X + distance * signX, anchor.Y + distance * signY);
                  if (candidate.IsValid)
                  {
                     point = candidate;
                  }
               }
            }

            // Snapping needs a padding value, a snap neighbour and more than three points. An X
            // match wins over a Y match, so only one axis snaps.
            if (snapPadding.HasValue && snapIndex >= 0 && count > 3)
            {
               Point snapPoint = this[snapIndex];
               Vector delta = snapPoint - point;
               if (Math.Abs(delta.X) <= snapPadding.Value.X)
               {
                  point = new Point(snapPoint.X, point.Y);
               }
               else if (Math.Abs(delta.Y) <= snapPadding.Value.Y)
               {
                  point = new Point(point.X, snapPoint.Y);
               }
            }
         }
         PointsInternal[index] = point;
         OnChanged();
      }
      return true;
   }

   /// <summary>
   ///   Replaces all points of this shape.
   /// </summary>
   public virtual bool SetPoints(IReadOnlyList<Point> points)
   {
      Guard.IsNotNull(points, nameof(points));
      // The new point count must lie between MinCount and MaxCount inclusive.
      Guard.IsCountBetween(MinCount, MaxCount, points, nameof(points));
      return PointsInternal.SetItems(points);
   }

   /// <summary>
   ///   Copies the points of this shape to an array.
   /// </summary>
   public void CopyTo(Point[] array, int arrayIndex)
   {
      PointsInternal.CopyTo(array, arrayIndex);
   }

   /// <summary>
   ///   Gets the index of a point in this shape.
   /// </summary>
   public int IndexOf(Point item)
   {
      return PointsInternal.IndexOf(item);
   }

   /// <summary>
   ///   Creates the convex hull of this shape.
   /// </summary>
   public Polygon ToConvexHull()
   {
      return Polygon.CreateConvexHull(new Shape[] { this });
   }

   /// <summary>
   ///   Creates a transformed copy of this shape.
   /// </summary>
   public virtual Shape Transform(ITransform matrix)
   {
      // The clone is returned as is for an identity matrix. Otherwise its points are replaced with
      // the transformed ones.
      Shape transformed = Clone(true);
      if (!matrix.IsIdentity)
      {
         transformed.SetPoints(PointsInternal.Transform(matrix).ReadOnly);
      }
      return transformed;
   }

   /// <summary>
   ///   Moves this shape by an offset, optionally within a constraint.
   /// </summary>
   public virtual bool Translate(ref Vector offset, Extent? constraint = null)
   {
      return PointsInternal.Translate(ref offset, constraint);
   }

   /// <summary>
   ///   Moves this shape by an offset.
   /// </summary>
   public virtual bool Translate(float x, float y)
   {
      Vector offset = new Vector(x, y);
      return PointsInternal.Translate(ref offset, null);
   }

   /// <summary>
   ///   Scales this shape.
   /// </summary>
   public virtual bool Scale(Vector scale)
   {
      // Scaling a zero-size shape is refused and reports no change.
      if (Size.IsEquivalentToZero())
      {
         return false;
      }
      return PointsInternal.Scale(scale);
   }

   /// <summary>
   ///   Scales this shape.
   /// </summary>
   public virtual bool Scale(float scale)
   {
      if (Size.IsEquivalentToZero())
      {
         return false;
      }
      return PointsInternal.Scale(scale);
   }

   /// <summary>
   ///   Scales this shape.
   /// </summary>
   public virtual bool Scale(float scaleX, float scaleY)
   {
      if (Size.IsEquivalentToZero())
      {
         return false;
      }
      return PointsInternal.Scale(new Vector(scaleX, scaleY));
   }

   /// <summary>
   ///   Fits this shape within the given bounds.
   /// </summary>
   public virtual bool FitWithinBounds(Extent bounds, bool maintainAspectRatio = false)
   {
      return PointsInternal.FitWithinBounds(bounds, maintainAspectRatio);
   }

   /// <summary>
   ///   Removes contiguous duplicate points.
   /// </summary>
   public bool DedupeContiguous(bool isClosed = false)
   {
      return DedupeContiguous(isClosed, Tolerance.DefaultOffset);
   }

   /// <summary>
   ///   Removes contiguous duplicate points.
   /// </summary>
   public virtual bool DedupeContiguous(bool isClosed, Tolerance tolerance)
   {
      if (IsEmpty)
      {
         return false;
      }
      using (BeginNotifySuspensionScopeLocked(false))
      {
         // Work happens on a copy. The shape changes only if the deduplicated count stays within
         // MinCount and MaxCount; otherwise it returns false with the points unchanged.
         PointList points = new PointList(PointsInternal);
         points.DedupeContiguous(isClosed, tolerance);
         if (points.Count < MinCount || points.Count > MaxCount)
         {
            return false;
         }
         return PointsInternal.SetItems(points.ReadOnly);
      }
   }

   /// <summary>
   ///   Simplifies the points of this shape.
   /// </summary>
   public virtual bool Simplify()
   {
      return Simplify(Tolerance.DefaultOffset);
   }

   /// <summary>
   ///   Simplifies the points of this shape.
   /// </summary>
   public virtual bool Simplify(Tolerance tolerance)
   {
      if (IsEmpty)
      {
         return false;
      }
      using (BeginNotifySuspensionScopeLocked(false))
      {
         // The result is applied only when the simplified count still fits MinCount and MaxCount.
         PointList points = new PointList(PointsInternal);
         points.Simplify(tolerance);
         if (points.Count < MinCount || points.Count > MaxCount)
         {
            return false;
         }
         return PointsInternal.SetItems(points.ReadOnly);
      }
   }

   protected virtual void FillSerializableFields(IDataFields fields)
   {
      fields.ForType<Shape>()
            .Add<string>("Path", GetSerializedPoints, SetSerializedPoints);
   }

   /// <summary>
   /// Count must be within limits whenever a change is reported. Changing is raised before the base
   /// change notification.
   /// </summary>
   protected override void OnChanged(bool raiseEventSynchronously = false)
   {
      Guard.IsBetween(MinCount, MaxCount, Count, nameof(Count));
      Notifier.RaiseEvent(Changing, raiseEventSynchronously);
      base.OnChanged(raiseEventSynchronously);
   }

   private static string GetSerializedPoints(Shape shape)
   {
      // Invariant culture keeps the comma free to separate X from Y, and each value is rounded to
      // three decimals. Example: (1,2.5) and (3.1234,4) become "1,2.5 3.123,4".
      return string.Join(" ", shape.Points.Select(p => p.X.ToStringInvariant("0.###") + "," + p.Y.ToStringInvariant("0.###")));
   }

   private static void SetSerializedPoints(Shape shape, string value)
   {
      // A Path that fails to parse leaves the current points unchanged.
      if (Point.TryParseEach(value, out IReadOnlyList<Point> points))
      {
         shape.PointsInternal.SetItems(points);
      }
   }

   /// <summary>
   ///   Creates an empty shape of the given type.
   /// </summary>
   public static TShape Create<TShape>() where TShape : Shape, new()
   {
      return Create<TShape>(ReadOnlyArray<Point>.Empty);
   }

   /// <summary>
   ///   Creates a shape of the given type from points.
   /// </summary>
   public static TShape Create<TShape>(IReadOnlyArray<Point> points) where TShape : Shape, new()
   {
      TShape shape = new TShape();
      // An empty point array leaves the new shape with its constructor's points.
      if (points.Count <= 0)
      {
         return shape;
      }
      shape.PointsInternal.SetItems(points);
      return shape;
   }

   protected PointList PointsInternal { get; }

   /// <summary>
   /// Locking uses the point list's sync root, so shape and list share one lock.
   /// </summary>
   protected override object SyncLock => PointsInternal.SyncRoot;

   protected virtual int MaxCount => int.MaxValue;

   protected virtual int MinCount => 0;

   protected virtual Point this[int index]
   {
      get => PointsInternal[index];
      // Setting through the indexer goes through SetPoint with no constraint or snapping. An
      // equivalent value is not reported as a change.
      set
      {
         int pointIndex = index;
         SetPoint(ref pointIndex, value, false, null);
      }
   }

   /// <summary>
   ///   Gets the number of points.
   /// </summary>
   public int Count => PointsInternal.Count;

   /// <summary>
   ///   Gets whether this shape is rectangular.
   /// </summary>
   public virtual bool IsRectangular => false;

   /// <summary>
   ///   Gets whether this shape is empty.
   /// </summary>
   public virtual bool IsEmpty => PointsInternal.Bounds.IsEmpty;

   /// <summary>
   ///   Gets the points of this shape.
   /// </summary>
   public virtual IReadOnlyArray<Point> Points => PointsInternal.ReadOnly;

   public virtual float Top => Bounds.Top;

   public virtual float Bottom => Bounds.Bottom;

   public virtual float Left => Bounds.Left;

   public virtual float Right => Bounds.Right;

   public float Width => Bounds.Width;

   public float Height => Bounds.Height;

   public float LargestDimension => Bounds.LargestDimension;

   public float SmallestDimension => Bounds.SmallestDimension;

   public Aspect Aspect => Bounds.Aspect;

   public Extent Bounds => PointsInternal.Bounds;

   public Extent MaxBounds => PointsInternal.MaxBounds;

   public Size Size => Bounds.Size;

   /// <summary>
   ///   Gets whether this shape is closed.
   /// </summary>
   public virtual bool IsClosed => false;

   public Point Center => Bounds.Center;

   DataObjectType ISerializable.Type => _fieldProvider.SerializingType;

   string ISerializable.SubType => _fieldProvider.SerializingSubType;

   IReadOnlyArray<DataField> ISerializable.DataFields => _fieldProvider.Fields;

   private class ShapePointList : PointList
   {
      public ShapePointList(Shape owner, IReadOnlyArray<Point> points)
         : base(points)
      {
         Owner = owner;
      }

      protected override void OnCollectionChanged(ICollectionChanges<Point> changes)
      {
         // The list's own notification runs first, then the owning shape's.
         base.OnCollectionChanged(changes);
         Owner?.OnChanged();
      }

      public Shape Owner { get; }
   }
}
