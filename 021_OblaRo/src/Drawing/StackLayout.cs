/*
 * Base for layouts that take a slice of the parent's width or height. NormalizedRange gives that
 * slice as fractions of the parent size along Orientation. UpdateTransforms turns the slice into a
 * size and a translation, and RangeInView measures how much of it lies within the parent.
 */
using System;
using OblaRo.Spatial;
using OblaRo.Data;

namespace OblaRo.Drawing
{
    public abstract class StackLayout : Layout
    {
        protected StackLayout(StackOrientation orientation) => 
            Orientation = orientation;

        public override bool IsEquivalent(object other, Tolerance tolerance)
        {
            // Requires exactly the same runtime type, not just any StackLayout subclass.
            if (other?.GetType() != GetType()) 
                return false;
            
            if (other is not StackLayout rhs) 
                return false;

            return Orientation == rhs.Orientation && 
                   NormalizedRange.IsEquivalent(rhs.NormalizedRange, tolerance);
        }

        /// <summary>
        /// Does nothing without a parent or when the parent size is zero. Only the stacking axis is
        /// sliced: the other axis keeps the full parent extent, and scale stays 1. A horizontal
        /// layout in an 800×600 parent with range 0.25–0.75 gives x 200 and size 400×600.
        /// </summary>
        public override LayoutTransformChanges UpdateTransforms(ILayoutTransforms parentTransforms, LayoutTransforms result)
        {
            if (parentTransforms?.LayoutSize.IsEquivalentToZero() ?? true)
                return LayoutTransformChanges.None;

            var x = 0f;
            var y = 0f;
            var s = parentTransforms.LayoutSize;
            var w = s.Width;
            var h = s.Height;
            var r = NormalizedRange;

            if (Orientation == StackOrientation.Horizontal)
            {
                x = s.Width * r.Begin;
                w *= r.Length;
            }
            else
            {
                y = s.Height * r.Begin;
                h *= r.Length;
            }
            
            var size      = new Size(w, h);
            var scale     = new Vector(1, 1);
            var translate = new Vector(x, y);
            var matrix    = new ScaleTranslateMatrix(scale, translate);
            
            return result.Update(size, matrix);
        }
        
        protected override void FillSerializableFields(IDataFields fields)
        {
            base.FillSerializableFields(fields);

            fields.ForType<StackLayout>()
                .Add<Range>("NormalizedRange",
                             r => r.NormalizedRange,
                             (r, v) => r.NormalizedRange = v);
        }
        
        private Range _normalizedRange;
        
        /// <summary>
        /// This is an index and count pair describing the slot the this layout should occupy
        /// within its parent. This index and count are relative to the parent layout's layout
        /// size. For more details see: <see cref="Range"/>.
        /// </summary>
        public Range NormalizedRange 
        { 
            get => _normalizedRange;
            set
            {
                // Raises notifications only when the value actually changes.
                if (!Notifier.SetProperty(ref _normalizedRange, value)) return;    
                OnChanged();
                OnPropertyChanged();
            }
        }
        
        public StackOrientation Orientation { get; }
        public bool IsInView => RangeInView > 0;
        
        /// <summary>
        /// Length of the range clipped to 0–1: -0.2–0.5 gives 0.5, and 1.2–1.5 gives 0, which makes
        /// IsInView false.
        /// </summary>
        public float RangeInView
        {
            get
            {
                var range = NormalizedRange;
                var begin = Math.Max(0, range.Begin);
                var end   = Math.Min(1, range.End);
                
                if (begin >= 1 || end <= 0) 
                    return 0;

                return end - begin;
            }
        }
    }
}
