using OblaRo.Drawing;
using OblaRo.Drawing.Annotations;
using OblaRo.Spatial;

namespace OblaRo.Settings
{
    /// <summary>
    /// Defines returnable settings for an <see cref="Annotation"/>.
    /// </summary>
    public abstract class AnnotationSettings : SettingsBase<AnnotationSettings>, ICanCopyTo<Annotation>
    {
        /// <summary>
        /// Occurs when the color has changed.
        /// </summary>
        public event EventHandler ColorChanged;

        /// <inheritdoc />
        public override void SetDefaults()
        {
            // Only the minimum size gets a default here. The base class has no color of its own,
            // so color defaults belong to the types that override PredominantColor.
            MinSize = new Size(10.0f);
        }

        /// <summary>
        /// Copies the current <see cref="AnnotationSettings"/> instance to the specified <see cref="Annotation"/>.
        /// </summary>
        /// <param name="destination">The <see cref="Annotation"/> to which the current instance should be copied.</param>
        /// <param name="deepCopy">If <see langword="true"/> an entire copy of the object should be made; otherwise,
        /// returns a shallow copy.</param>
        public virtual void CopyTo(Annotation destination, bool deepCopy = false)
        {
        }

        /// <inheritdoc />
        public override void CopyTo(AnnotationSettings destination, bool deepCopy = false)
        {
        }

        /// <summary>
        /// Raises the <see cref="ColorChanged"/> event.
        /// </summary>
        protected void RaiseColorChanged()
        {
            // ColorChanged is raised first. PropertyChanged for PredominantColor follows so that
            // bindings to the color read the new value as well.
            Notifier.RaiseEvent(ColorChanged, false);
            OnPropertyChanged(nameof(PredominantColor));
        }

        /// <summary>
        /// Gets or sets the predominant color of the <see cref="Annotation"/>.
        /// </summary>
        public virtual Color? PredominantColor
        {
            // The base type reports no single color and ignores any assignment. Types that carry a
            // color override both accessors.
            get => null;
            set { }
        }

        /// <summary>
        /// Gets or sets the minimum size of the <see cref="Annotation"/>.
        /// </summary>
        public Size MinSize
        {
            get => _minSize;
            // Goes through the notifier so that a change to MinSize raises change notification
            // like the other settings.
            set => Notifier.SetProperty(ref _minSize, value);
        }
        Size _minSize;
    }
}
