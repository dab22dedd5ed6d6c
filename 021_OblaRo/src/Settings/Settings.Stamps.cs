/*
 * A bindable slot for one recent stamp, whose visibility, name and selection state all come from
 * that stamp. IsSelected compares against the owner's StampId, so changes there reach bindings
 * only through RaiseSelectionChanged.
 */
using OblaRo.Presentation.Stamps;

namespace OblaRo.Settings;

public sealed class RecentStampSlot : ObservableObject
{
    private readonly StampAnnotationSettings _owner;
    private StampDefinition? _stamp;

    internal RecentStampSlot(StampAnnotationSettings owner)
    {
        _owner = owner;
    }

    public StampDefinition? Stamp
    {
        get => _stamp;
        internal set
        {
            // An unchanged stamp returns early, so the dependent notifications are skipped.
            if (!SetProperty(ref _stamp, value))
            {
                return;
            }

            OnPropertyChanged(nameof(IsVisible));
            OnPropertyChanged(nameof(Name));
            OnPropertyChanged(nameof(IsSelected));
        }
    }

    public bool IsVisible => _stamp is not null;

    public string Name => _stamp?.Name ?? string.Empty;

    public bool IsSelected
    {
        get => _stamp is not null && _owner.StampId == _stamp.Id;
        set
        {
            // Setting false is ignored; a slot is deselected only when the owner's StampId
            // changes.
            if (value && _stamp is not null)
            {
                _owner.StampId = _stamp.Id;
            }
        }
    }

    internal void RaiseSelectionChanged()
    {
        OnPropertyChanged(nameof(IsSelected));
    }
}
