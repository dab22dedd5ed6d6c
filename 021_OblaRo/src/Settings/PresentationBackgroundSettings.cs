/*
 * Holds the viewer background's colour, optional image file, fit and viewer mode as
 * change-notifying properties, with defaults, copying and an equivalence check. Changing the
 * colour or image also raises change notices for the derived HasImage and IsPlainBlack values,
 * since those have no setters of their own.
 */
using OblaRo.Drawing;

namespace OblaRo.Settings
{
    /// <summary>
    /// Settings for the background shown behind every viewer window.
    /// </summary>
    public class PresentationBackgroundSettings : Settings<PresentationBackgroundSettings>
    {
        private Color _color;
        private string? _imageFileName;
        private PresentationBackgroundFit _fit;
        private PresentationBackgroundViewerMode _viewerMode;

        public PresentationBackgroundSettings()
        {
            // Defaults go through the property setters, so construction gets the same blank-name
            // normalisation as later edits.
            SetDefaults();
        }

        public override void SetDefaults()
        {
            Color = Colors.Black;
            ImageFileName = null;
            Fit = PresentationBackgroundFit.Scale;
            ViewerMode = PresentationBackgroundViewerMode.WhenAnyMediaShown;
        }

        /// <summary>
        /// Assigning through the destination's setters lets it raise its own change notices,
        /// including those for derived values.
        /// </summary>
        public override void CopyTo(PresentationBackgroundSettings destination, bool deepCopy = false)
        {
            destination.Color = Color;
            destination.ImageFileName = ImageFileName;
            destination.Fit = Fit;
            destination.ViewerMode = ViewerMode;
        }

        public override bool IsEquivalent(object? other, Tolerance tolerance)
        {
            if (other is not PresentationBackgroundSettings settings)
            {
                return false;
            }

            // Image names are compared ignoring case, so "Bg.PNG" and "bg.png" count as
            // equivalent.
            return settings.Color == Color
                && string.Equals(settings.ImageFileName, ImageFileName, System.StringComparison.OrdinalIgnoreCase)
                && settings.Fit == Fit
                && settings.ViewerMode == ViewerMode;
        }

        public Color Color
        {
            get => _color;
            set
            {
                if (Notifier.SetProperty(ref _color, value))
                {
                    // IsPlainBlack depends on the colour, so it is announced only when SetProperty
                    // reports that the stored colour changed.
                    OnPropertyChanged(nameof(IsPlainBlack));
                }
            }
        }

        public string? ImageFileName
        {
            get => _imageFileName;
            set
            {
                // Blank or whitespace-only names are stored as null, so setting "  " leaves
                // HasImage false.
                if (Notifier.SetProperty(ref _imageFileName, string.IsNullOrWhiteSpace(value) ? null : value))
                {
                    OnPropertyChanged(nameof(HasImage));
                    OnPropertyChanged(nameof(IsPlainBlack));
                }
            }
        }

        public bool HasImage => _imageFileName is not null;

        public PresentationBackgroundFit Fit
        {
            get => _fit;
            set => Notifier.SetProperty(ref _fit, value);
        }

        public PresentationBackgroundViewerMode ViewerMode
        {
            get => _viewerMode;
            set => Notifier.SetProperty(ref _viewerMode, value);
        }

        /// <summary>
        /// True when the colour is black and there is no image.
        /// </summary>
        public bool IsPlainBlack => Color == Colors.Black && _imageFileName is null;
    }
}
