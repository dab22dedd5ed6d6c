using System;

namespace OblaRo.ViewModels.Preferences;

/// <summary>
/// One section of a preferences pane: a titled group of option rows that can be selected,
/// filtered and jumped to.
/// </summary>
public sealed class PreferencesSection : ObservableBase
{
    private bool _isSelected;

    private int _searchMatchCount;

    private bool _isAvailable = true;

    public PreferencesSection(PreferencesPane pane, string key, string title)
    {
        ArgumentNullException.ThrowIfNull(pane);
        // Key and title must be non-blank. The breadcrumb and ToString are built from them.
        ArgumentException.ThrowIfNullOrWhiteSpace(key);
        ArgumentException.ThrowIfNullOrWhiteSpace(title);

        Pane = pane;
        Key = key;
        Title = title;
    }

    /// <summary>
    /// The pane whose settings view owns this section's controls.
    /// </summary>
    public PreferencesPane Pane { get; }

    /// <summary>
    /// The section's stable key.
    /// </summary>
    public string Key { get; }

    public string Title { get; }

    /// <summary>
    /// "<c>Pane › Section</c>" — the wayfinding label, computed from the pane and the title.
    /// </summary>
    public string Breadcrumb => Pane.DisplayName + " › " + Title;

    /// <summary>
    /// Whether the section may be selected.
    /// </summary>
    public bool IsAvailable
    {
        get => _isAvailable;

        set
        {
            // IsVisible is announced only when IsAvailable actually changed value, because it is
            // derived from it.
            if (SetProperty(ref _isAvailable, value))
            {
                OnPropertyChanged(nameof(IsVisible));
            }
        }
    }

    /// <summary>
    /// Follows <see cref="IsAvailable"/>.
    /// </summary>
    public bool IsVisible => IsAvailable;

    public bool IsSelected
    {
        get => _isSelected;
        set => SetProperty(ref _isSelected, value);
    }

    /// <summary>
    /// Nothing here sets this count; callers assign it.
    /// </summary>
    public int SearchMatchCount
    {
        get => _searchMatchCount;
        set => SetProperty(ref _searchMatchCount, value);
    }

    public override string ToString() => Breadcrumb + " [" + Key + "]";
}
