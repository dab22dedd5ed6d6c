/*
 * Layout that places its drawing at a fixed X, Y offset from the parent, with no scaling, and
 * takes the parent's layout size as its own. X and Y raise Changed and PropertyChanged only when
 * their value actually changes. Both are serialized and interpolated linearly.
 */
using OblaRo.Data;
using OblaRo.Spatial;

namespace OblaRo.Drawing
{
    public class PositionedLayout : Layout<PositionedLayout>
    {
        private float _x;
        private float _y;

        #region Overrides of Layout

        public override bool IsEquivalent(object? other, Tolerance tolerance)
        {
            // The runtime types must match exactly, so a subclass instance is never equivalent.
            // The tolerance is not applied to X and Y, which are compared exactly.
            if (other?.GetType() != GetType() || other is not PositionedLayout otherLayout)
            {
                return false;
            }

            return X == otherLayout.X && Y == otherLayout.Y;
        }

        public override PositionedLayout Interpolate(float percent, PositionedLayout final)
        {
            // Out-of-range percentages return an endpoint unchanged. Interpolating X from 10 to 30
            // at 0.25 gives 10 + 20 × 0.25 = 15.
            if (percent <= 0 || IsEquivalent(final))
            {
                return this;
            }

            if (percent >= 1)
            {
                return final;
            }

            float finalX = final.X;
            float finalY = final.Y;
            float initialX = X;
            float initialY = Y;
            float xOffset = (finalX - initialX) * percent;
            float yOffset = (finalY - initialY) * percent;
            // A deep clone keeps this layout's other settings; only X and Y are overwritten.
            var result = (PositionedLayout)Clone(deepCopy: true);
            float newX = initialX + xOffset;
            float newY = initialY + yOffset;
            result.X = newX;
            result.Y = newY;
            return result;
        }

        public override LayoutTransformChanges UpdateTransforms(ILayoutTransforms parentTransforms, LayoutTransforms result)
        {
            Vector scale = new Vector(1f, 1f);
            Vector translate = new Vector(X, Y);
            ScaleTranslateMatrix transform = new ScaleTranslateMatrix(scale, translate);
            LayoutTransforms layoutTransforms = result;
            Size parentSize;
            // With no parent, the size is a default Size.
            if (parentTransforms == null)
            {
                Size size = new Size();
                parentSize = size;
            }
            else
            {
                parentSize = parentTransforms.LayoutSize;
            }

            return layoutTransforms.Update(parentSize, transform);
        }

        protected override void FillSerializableFields(IDataFields fields)
        {
            base.FillSerializableFields(fields);
            fields.ForType<PositionedLayout>().Add("X", r => r.X, (r, v) => r.X = v).Add("Y", r => r.Y, (r, v) => r.Y = v);
        }

        #endregion
        public float X
        {
            get => _x;
            set
            {
                // SetProperty reports no change for an equal value, so no notifications are
                // raised.
                if (!Notifier.SetProperty(ref _x, value, out _))
                {
                    return;
                }

                OnChanged();
                OnPropertyChanged();
            }
        }

        public float Y
        {
            get => _y;
            set
            {
                if (!Notifier.SetProperty(ref _y, value, out _))
                {
                    return;
                }

                OnChanged();
                OnPropertyChanged();
            }
        }
    }
}
