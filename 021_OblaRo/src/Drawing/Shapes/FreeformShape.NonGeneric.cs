namespace OblaRo.Drawing.Shapes;

using System;
using System.ComponentModel;
using Collections;
using Spatial;

/// <summary>
/// Descibes a freeform shape that is a list of points of which the <see cref="Shape.BoundingRect"/> always encompasses <see cref="Shape.Diagonal"/>.
/// </summary>
public abstract class FreeformShape : Shape
{
    /// <summary>
    /// Initializes a new instance of the <see cref="FreeformShape"/> class.
    /// </summary>
    protected FreeformShape()
    {
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="FreeformShape"/> class.
    /// </summary>
    /// <param name="point1">The first point for the shape.</param>
    /// <param name="point2">The second point for the shape.</param>
    protected FreeformShape(Point point1, Point point2)
        : base([point1, point2])
    {
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="FreeformShape"/> class.
    /// </summary>
    /// <param name="points">The points that make up the shape.</param>
    protected FreeformShape(IReadOnlyArray<Point> points)
        : base(points)
    {
    }

    /// <summary>
    /// Gets a value indicating whether the collection is read-only.
    /// </summary>
    /// <value><c>true</c> if the collection is read-only; otherwise, <c>false</c>.</value>
    public bool IsReadOnly => false;

    #region List operations

    /// <summary>
    /// Gets the <see cref="Point"/> at the specified index+.
    /// </summary>
    /// <param name="index">The zero-based index of the element to get or set.</param>
    /// <returns>The <see cref="Point"/> at the specified index.</returns>
    /// <exception cref="IndexOutOfRangeException"><paramref name="index"/> is less than 0.-or- <paramref name="index"/> is equal to or greater than <see cref="Count"/>.</exception>
    public new Point this[int index]
    {
        get => base[index];
        set => base[index] = value;
    }

    /// <summary>
    /// Gets the <see cref="PointList"/> that comprises this <see cref="FreeformShape"/>.
    /// </summary>
    /// <value>
    /// The <see cref="PointList"/>.
    /// </value>
    public PointList Points => this.PointsInternal;

    /// <summary>
    /// Tries to remove the last point from this freeform shape.
    /// </summary>
    /// <returns><c>True</c> if the removal was successful; otherwise, <c>False</c>.</returns>
    public bool RemoveLast()
    {
        // The count check and the removal happen together under SyncLock, so Count cannot change
        // between them.
        using (TimedLocker.Lock(this.SyncLock)) {
            // The shape never drops below three points. With three or fewer, nothing is removed
            // and false is returned.
            if (this.Count <= 3) {
                return false;
            }

            this.PointsInternal.RemoveAt(this.Count - 1);
        }

        return true;
    }

    /// <summary>
    /// Updates the last point to the given value.
    /// </summary>
    /// <param name="item">The item to set.</param>
    /// <param name="isAngleConstraintPreferred">If set to <c>True</c>, will request the last point's angle is constrained, otherwise the value will be set as given.</param>
    /// <param name="snapPadding">The padding to use when snapping to an axis.</param>
    /// <returns>
    ///   <c>True</c> if the item was updated; otherwise, <c>False</c>.
    /// </returns>
    public bool UpdateLast(Point item, bool isAngleConstraintPreferred = false, Vector? snapPadding = default)
    {
        using (this.BeginNotifySuspensionScopeLocked()) {
            // An empty shape gets the item appended as its first point. The angle constraint and
            // padding are ignored in that case.
            if (this.Count == 0) {
                this.Add(item);
                return true;
            }

            var index = this.Count - 1;
            // SetPoint takes the index by reference, and any change it makes to it is discarded
            // here.
            return this.SetPoint(ref index, item, isAngleConstraintPreferred, snapPadding);
        }
    }

    /// <summary>
    /// Adds an item to the <see cref="FreeformShape"/>.
    /// </summary>
    /// <param name="item">The object to add to the <see cref="FreeformShape"/>.</param>
    /// <param name="isAngleConstraintPreferred">If set to <c>True</c>, will request the item is constrained to the last item's angle, otherwise the value will be set as given.</param>
    /// <param name="snapPadding">The padding to use when snapping to an axis.</param>
    /// <exception cref="InvalidOperationException">The <see cref="FreeformShape"/> is read-only.</exception>
    public void Add(Point item, bool isAngleConstraintPreferred = false, Vector? snapPadding = default)
    {
        // Adding and constraining share one suspension scope, so they happen inside a single
        // scope.
        using (this.BeginNotifySuspensionScopeLocked()) {
            // The point is appended first so that UpdateLast treats it as the last point. Because
            // Count is then at least 1, UpdateLast goes to SetPoint and does not call Add again.
            this.PointsInternal.Add(item);
            if (isAngleConstraintPreferred) {
                this.UpdateLast(item, true, snapPadding);
            }
        }
    }

    /// <summary>
    /// Attempts to sets the points of this <see cref="FreeformShape"/>, returning a copy of the current points if overflow.
    /// </summary>
    /// <param name="items">The <see cref="Array"/> of objects to add to the <see cref="FreeformShape"/>.</param>
    /// <returns>
    /// <c>True</c> if the list of items was overflow; otherwise <c>False</c> if the items were added.
    /// </returns>
    /// <exception cref="InvalidOperationException">The <see cref="FreeformShape"/> is read-only.</exception>
    public bool AddRange(IReadOnlyArray<Point> items) => this.PointsInternal.AddRange(items);

    /// <summary>
    /// Removes the first occurrence of an item from the <see cref="FreeformShape" />.
    /// </summary>
    /// <param name="item">The object to remove from the <see cref="FreeformShape" />.</param>
    /// <returns>
    /// if item was successfully removed from the <see cref="FreeformShape" />; otherwise, <c>false</c>. This method also returns <c>false</c> if item is not found in the original <see cref="FreeformShape" />.
    /// </returns>
    /// <exception cref="InvalidOperationException">The <see cref="FreeformShape"/> is read-only.</exception>
    public bool Remove(Point item) => this.PointsInternal.Remove(item);

    /// <summary>
    /// Inserts an item to the <see cref="FreeformShape"/> at the specified index.
    /// </summary>
    /// <param name="index">The zero-based index at which item should be inserted.</param>
    /// <param name="item">The object to insert into the <see cref="FreeformShape" />.</param>
    /// <exception cref="ArgumentOutOfRangeException"><paramref name="index"/> is not a valid index in the <see cref="FreeformShape"/>.</exception>
    public void Insert(int index, Point item) => this.PointsInternal.Insert(index, item);

    /// <summary>
    /// Removes the <see cref="FreeformShape" /> item at the specified index.
    /// </summary>
    /// <param name="index">The zero-based index of the item to remove.</param>
    /// <exception cref="ArgumentOutOfRangeException"><paramref name="index"/> is not a valid index in the <see cref="FreeformShape"/>.</exception>
    public void RemoveAt(int index) => this.PointsInternal.RemoveAt(index);

    /// <summary>
    /// Determines whether the <see cref="FreeformShape"/> contains the specified value.
    /// </summary>
    /// <param name="item">The object to locate in the <see cref="FreeformShape"/>.</param>
    /// <returns><c>True</c> if item is found in the <see cref="FreeformShape"/>; otherwise, <c>false</c>.</returns>
    public bool HasPoint(Point item) => !this.IsEmpty && this.PointsInternal.Contains(item);

    #endregion

    /// <inheritdoc/>
    [EditorBrowsable(EditorBrowsableState.Never)]
    public override bool FitWithinBounds(Extent bounds, bool maintainAspectRatio = false)
    {
        // An empty shape has no extent to scale, so it takes the two diagonal points of non-empty
        // bounds instead. Empty bounds fall through to the base.
        if (this.IsEmpty && !bounds.IsEmpty) {
            return this.SetPoints(bounds.Diagonal);
        }

        return base.FitWithinBounds(bounds, maintainAspectRatio);
    }
}
