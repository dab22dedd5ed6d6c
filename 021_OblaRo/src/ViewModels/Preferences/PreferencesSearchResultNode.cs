namespace OblaRo.ViewModels.Preferences;

/// <summary>
/// One row of the quick-find results tree: a pane category, a section under that category,
/// or a leaf preference matching the query.
/// </summary>
public sealed class PreferencesSearchResultNode : ObservableBase
{
    private bool _isSelected;
    /// <summary>
    /// Rows start expanded, so the full results tree shows at once.
    /// </summary>
    private bool _isExpanded = true;

    private PreferencesSearchResultNode(PreferencesSearchResultKind kind, string title, object target, IReadOnlyList<PreferencesSearchResultNode> children)
    {
        // A blank pane display name, section title or entry title throws here.
        ArgumentException.ThrowIfNullOrWhiteSpace(title);
        ArgumentNullException.ThrowIfNull(target);

        Kind = kind;
        Title = title;
        Target = target;
        // The given list is kept as the same reference.
        Children = children;
    }

    public static PreferencesSearchResultNode ForPane(PreferencesPane pane, IReadOnlyList<PreferencesSearchResultNode> children)
        => new(
            PreferencesSearchResultKind.Pane,
            pane.DisplayName,
            pane,
            children);

    public static PreferencesSearchResultNode ForSection(PreferencesSection section, IReadOnlyList<PreferencesSearchResultNode> children)
        => new(
            PreferencesSearchResultKind.Section,
            section.Title,
            section,
            children);

    public static PreferencesSearchResultNode ForEntry(PreferencesSearchEntry entry)
        => new(
            PreferencesSearchResultKind.Entry,
            entry.Title,
            entry,
            []);

    public PreferencesSearchResultKind Kind { get; }

    public string Title { get; }

    /// <summary>
    /// What selecting the row opens. A <see cref="PreferencesPane"/> for a pane row; a
    /// <see cref="PreferencesSection"/> for a section row; or the leaf's own
    /// <see cref="PreferencesSearchEntry"/> for a leaf row.
    /// </summary>
    public object Target { get; }

    /// <summary>
    /// Empty on leaves — a leaf is its own target, and <see cref="EntryCount"/> reports the 1
    /// the leaf stands for.
    /// </summary>
    public IReadOnlyList<PreferencesSearchResultNode> Children { get; }

    /// <summary>
    /// How many matched entries this subtree stands for.
    /// </summary>
    public int EntryCount
    {
        get
        {
            // A leaf counts as 1 whatever its Children hold.
            if (Kind == PreferencesSearchResultKind.Entry)
                return 1;

            // The count is recomputed on every read by walking the whole subtree, and no change
            // notification is raised for it.
            var total = 0;
            foreach (var child in Children)
                total += child.EntryCount;
            return total;
        }
    }

    public bool IsSelected
    {
        get => _isSelected;
        set => SetProperty(ref _isSelected, value);
    }

    public bool IsExpanded
    {
        get => _isExpanded;
        set => SetProperty(ref _isExpanded, value);
    }

    public override string ToString() => $"{Kind} {Title}";
}
