using OblaRo.Data;
using OblaRo.Logging;
using OblaRo.Spatial;

namespace OblaRo.Drawing
{
    /// <summary>
    /// Splits the parent into Count equal slots with GapSize between neighbours, and places this
    /// layout in slot Index.
    /// </summary>
    public abstract class SplitLayout : StackLayout
    {
        protected SplitLayout(StackOrientation orientation) : base(orientation) { }

        public override LayoutTransformChanges UpdateTransforms(ILayoutTransforms parentTransforms,
                                                                LayoutTransforms result)
        {
            if (parentTransforms?.LayoutSize.IsEquivalentToZero() ?? true)
                return LayoutTransformChanges.None;

            var count = Count;
            var index = Index;
            
            // With no slots, or an index past the end, NormalizedRange is left as it was and
            // nothing is laid out.
            if (count == 0 || index >= count)
                return LayoutTransformChanges.None;
            
            Guard.IsBetween(1, int.MaxValue, count, nameof(count));
            Guard.IsBetween(0, count - 1, index, nameof(index));
            
            var visibleCount  = count - 1;
            var normalizedGap = GapSize / (Orientation == StackOrientation.Horizontal
                                               ? parentTransforms.LayoutSize.Width
                                               : parentTransforms.LayoutSize.Height);
            // The total gap of (count - 1) gaps is spread over the slots, so the last slot ends at
            // exactly 1. For example, height 400, gap 20 and count 3 give gap 0.05 and slot 0.3,
            // so index 2 covers 0.7..1.0.
            var normalizedOfs = ((float)visibleCount / count) * normalizedGap;
            var normalizedSz  = (1f / count) - normalizedOfs;
            var normalizedIdx = index * (normalizedSz + normalizedGap);
            // Setting the range here raises Changed and property notifications whenever the
            // computed value differs. The base call then lays out from this range.
            NormalizedRange = new Range(normalizedIdx, normalizedIdx + normalizedSz);

            return base.UpdateTransforms(parentTransforms, result);
        }

        protected override void FillSerializableFields(IDataFields fields)
        {
            base.FillSerializableFields(fields);

            fields.ForType<SplitLayout>()
                  .Add<int>("Index",
                            r => r.Index,
                            (r, v) => r.Index = v)
                  .Add<int>("Count",
                            r => r.Count,
                            (r, v) => r.Count = v)
                  .Add<float>("GapSize",
                              r => r.GapSize,
                              (r, v) => r.GapSize = v);
        }

        /// <summary>
        /// Horizontal gives SplitVerticalLayout, anything else SplitHorizontalLayout. Count stays
        /// 0, and until the caller sets it, UpdateTransforms does nothing.
        /// </summary>
        public static SplitLayout Create(StackOrientation orientation, int splitIndex = 0, float gapSize = 0f)
        {
            if (orientation == StackOrientation.Horizontal)
                return new SplitVerticalLayout { Index = splitIndex, GapSize = gapSize };

            return new SplitHorizontalLayout { Index = splitIndex, GapSize = gapSize };
        }

        private int _index;
        private int _count;
        private float _gapSize;

        /// <summary>
        /// Gets/sets the layout's index within the stack layer the given <see cref="Count"/>.
        /// This layout should always update it's associated <see cref="NormalizedRange"/> so 
        /// that layout start offsets starts moving to the right if the orientation of the 
        /// layout is <see cref="StackOrientation.Horizontal"/> or down if the orientation of 
        /// the layout is <see cref="StackOrientation.Vertical"/>.
        /// </summary>
        public int Index
        {
            get => _index;
            set
            {
                if (!Notifier.SetProperty(ref _index, value)) return;
                OnChanged();
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Gets/sets the count of the layouts that share a stacking axis with this
        /// layout. This should be the total count of the layouts so that count knows
        /// how much space to return to the layout at index 0.
        /// </summary>
        public int Count
        {
            get => _count;
            set
            {
                if (!Notifier.SetProperty(ref _count, value)) return;
                OnChanged();
                OnPropertyChanged();
            }
        }

        public float GapSize
        {
            get => _gapSize;
            set
            {
                if (!Notifier.SetProperty(ref _gapSize, value)) return;
                OnChanged();
                OnPropertyChanged();
            }
        }
    }
}
