/*
 * Brush that draws a list of PatternElement parts inside a Viewport. Changes to the viewport raise
 * the brush's own Changed event. Transform, copy and equivalence extend the base brush to cover
 * the parts. A color change pushes BlendColor into every part.
 */
using OblaRo.Collections;
using OblaRo.Drawing.Shapes;
using OblaRo.Spatial;

namespace OblaRo.Drawing
{
    public class PatternBrush : ColorBrush<PatternBrush>, IHasViewport
    {
        public PatternBrush()
        {
            BaseColor = Colors.Transparent;
            Viewport = new Viewport();
            // The brush owns its viewport for life, so the subscription is made once here and
            // never removed.
            Viewport.Changed += HandleViewportChanged;
        }

        /// <summary>
        ///     Gets the list of pattern parts to be drawn.
        /// </summary>
        public ObservableList<PatternElement> Parts { get; } = new();

        #region IHasViewport Members

        public Viewport Viewport { get; }

        #endregion

        public override string ToString()
            => this.ToDiagnostic(Color, Viewport);

        #region Overrides of Brush<IBrush>

        public override Brush Transform(ITransform matrix)
        {
            var other = (PatternBrush)base.Transform(matrix);
            // The clone from the base transform keeps the old parts, so each part is transformed
            // with the same matrix and the list is replaced.
            var newParts = other.Parts.ReadOnly.Select(p => (PatternElement)p.Transform(matrix)).ToList().ToReadOnly();
            other.Parts.SetItems(newParts);
            return other;
        }

        public override bool IsEquivalent(object? other, Tolerance tolerance)
        {
            if (!base.IsEquivalent(other, tolerance) || other is not PatternBrush otherPatternBrush)
            {
                return false;
            }

            // Parts are compared with tolerance and in any order. BlendColor must match exactly.
            if (otherPatternBrush.BlendColor != BlendColor || !otherPatternBrush.Parts.ReadOnly.IsSequenceEquivalent(Parts.ReadOnly, tolerance, allowDifferentOrder: true))
            {
                return false;
            }

            return true;
        }

        public override void CopyTo(Brush? destination, bool copyPlatformInstanceReference, bool deepCopy)
        {
            base.CopyTo(destination, copyPlatformInstanceReference, deepCopy);
            if (destination is PatternBrush patternBrush)
            {
                // A shallow copy shares part instances between the two brushes. A deep copy clones
                // each part.
                var newParts = Parts.Select(s => deepCopy ? (PatternElement)s.Clone(deepCopy: true) : s);
                patternBrush.Parts.SetItems(newParts.ToReadOnly());
                Viewport.CopyTo(patternBrush.Viewport);
            }
        }

        #endregion

        protected override void OnColorChanged()
        {
            // Parts are updated before base notification, so listeners already see the new
            // BlendColor on them.
            foreach (PatternElement element in Parts)
            {
                element.BlendColor = BlendColor;
            }

            base.OnColorChanged();
        }

        private void HandleViewportChanged(object? sender, EventArgs e)
            => OnChanged();
    }
}
