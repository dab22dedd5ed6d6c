/*
 * Describes a display a presentation can target: its pixel bounds, its name and whether it is
 * selected. It can be built from a live IDisplay. Equivalence compares bounds only, exactly or by
 * percent overlap, so a saved layout can be matched against the current monitors. Setters raise
 * change notifications only when the value actually changes.
 */
using OblaRo.Devices;
using OblaRo.Spatial;

namespace OblaRo.Models
{
    public class PresentationDisplayInfo : 
        ConstructibleObject<PresentationDisplayInfo>,
        IDisplayInfo
    {
        private ExtentI _pixelBounds;
        private string? _name;
        private bool _isSelected;

        public PresentationDisplayInfo()
        {
        }

        public PresentationDisplayInfo(IDisplay display, bool isSelected = false)
        {
            PixelBounds = display.PixelBounds;
            Name = display.Name;
            IsSelected = isSelected;
        }

        /// <summary>
        /// The name is not compared either, so two displays with the same bounds match. In percent
        /// mode, enough overlap makes them equivalent, and otherwise exact equality of bounds
        /// decides.
        /// </summary>
        public override bool IsEquivalent(object? other, Tolerance tolerance)
        {
            if (other is not PresentationDisplayInfo rhs)
                return false;

            // NOTE: IsSelected is ignored so that a change of the monitor
            //       configuration can be detected even if the selection differs.

            if (tolerance.Mode == ToleranceMode.PercentDifference)
                if (rhs.PixelBounds.GetPercentOverlap(PixelBounds) >= tolerance.Value)
                    return true;

            return rhs.PixelBounds == PixelBounds;
        }

        public override void CopyTo(PresentationDisplayInfo destination, bool deepCopy = false)
        {
            destination.PixelBounds = PixelBounds;
            destination.Name = Name;
            // IsSelected is copied even though IsEquivalent ignores it.
            destination.IsSelected = IsSelected;
        }

        /// <summary>
        /// Without an explicit tolerance, bounds must match exactly.
        /// </summary>
        protected override Tolerance DefaultEquivalencyTolerance => Tolerance.None;

        public bool IsSelected
        {
            get => _isSelected;
            set
            {
                // SetProperty reports whether the value changed. An unchanged value raises no
                // notification.
                if (!Notifier.SetProperty(ref _isSelected, value))
                    return;

                OnPropertyChanged(nameof(IsSelected));
            }
        }

        public ExtentI PixelBounds
        {
            get => _pixelBounds;
            set
            {
                if (!Notifier.SetProperty(ref _pixelBounds, value))
                    return;

                OnPropertyChanged(nameof(PixelBounds));
            }
        }

        public string? Name
        {
            get => _name;
            set
            {
                if (!Notifier.SetProperty(ref _name, value))
                    return;

                OnPropertyChanged(nameof(Name));
            }
        }
    }
}
