/*
 * Provides the shared base for segment records, whose time range and duration come from the
 * attached Limit. The range runs from zero to the limit's duration, and both are zero when no
 * limit is set. Assigning a Limit unbinds the previous one, points the new one at this record's
 * id, clears its L3Id and binds it. Later database id changes are pushed to the attached limit.
 */
using OblaRo.Data;
using OblaRo.Media;

namespace OblaRo.Models
{
    /// <summary>
    /// Base class for <see cref="AudiovisualSegment"/> and <see cref="DepositionSegment"/> records.
    /// </summary>
    /// <typeparam name="TSelf">The self type.</typeparam>
    /// <typeparam name="TAttr">The attribute type.</typeparam>
    /// <typeparam name="TParent">The parent type, either <see cref="Audiovisual"/> or <see cref="Deposition"/>.</typeparam>
    /// <typeparam name="TChild">The child type.</typeparam>
    public abstract class SegmentBase<TSelf, TAttr, TParent, TChild>(MediaType mediaType, IDataContext dataContext)
        : L2MediaWithFile<TSelf, TAttr, TParent, TChild>(mediaType, dataContext), ISegmentRecord
        where TSelf : SegmentBase<TSelf, TAttr, TParent, TChild>
        where TAttr : MediaAttributes<TAttr>, new()
        where TParent : class, IL1Media<TParent, TSelf>, IL1MediaWithFile, IRecordWithFile
        where TChild : class, IL3Media, IHasDuration
    {
        private Limit _limit;

        /// <summary>
        /// Creates a Limit sharing this record's data context; it stays unattached until it is
        /// assigned to Limit.
        /// </summary>
        public Limit CreateLimit() => new Limit(DataContext);

        #region IHasTimeRange Properties

        public TimeRange TimeRange => new TimeRange(TimeSpan.Zero, Duration);

        #endregion IHasTimeRange Properties

        #region IHasDuration Properties

        public TimeSpan Duration => Limit?.Duration ?? TimeSpan.Zero;

        #endregion IHasDuration Properties

        #region Overridable Methods

        protected override void OnDatabaseIdChanged()
        {
            base.OnDatabaseIdChanged();

            // Keeps the attached limit's L2Id in step with this record's primary key whenever the
            // id changes.
            if (Limit is { } limit)
                limit.L2Id = PrimaryKey;
        }

        #endregion Overridable Methods

        #region IHasLimit Members

        public Limit Limit
        {
            get => _limit;
            set
            {
                // The block below runs only when SetProperty reports that the value actually
                // changed, so reassigning the same limit rebinds nothing.
                if (Notifier.SetProperty(ref _limit, value, out Limit? oldValue, true))
                {
                    if (oldValue is not null)
                        UnbindAssociatedRecord(oldValue);

                    if (value is not null)
                    {
                        // When AutoId is not positive, L2Id is left as it was here and is only
                        // updated later by OnDatabaseIdChanged.
                        if (AutoId > 0)
                            value.L2Id = AutoId;

                        // A limit attached to a segment is linked at this level only, so any L3
                        // link is cleared.
                        value.L3Id = 0;
                        BindAssociatedRecord(value);
                    }

                    OnPropertyChanged();
                }
            }
        }

        ILimit IHasLimit.Limit
        {
            get => Limit;
            // The cast means an ILimit that is not a Limit throws InvalidCastException, while null
            // passes through and detaches the current limit.
            set => Limit = (Limit)value;
        }

        #endregion IHasLimit Members
    }
}
