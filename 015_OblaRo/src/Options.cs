/*
 * Keeps an observable list of options with the default option held at one end, set apart from the
 * rest by a null entry, and passes on selection changes of its options as one event. Before each
 * change the pending items are reordered by DefaultValuePosition. After the change, each added
 * non-null option is subscribed so that its SelectedChanged raises ItemSelectedChanged. The Option
 * factories build options from a value, or from a name and a value, with an optional selection
 * getter and setter.
 */
namespace OblaRo;

public class Options<TValue> : OblaRo.Collections.ObservableList<Option<TValue>>
{
    public Collections.IReadOnlyArray<Option<TValue>> GetOptions() => GetNonDefaultOptions();

    public void SetOptions(Collections.IReadOnlyArray<Option<TValue>> items)
        => SetItems(items);

    /// <summary>
    /// Skips nulls and the default option, so callers get only the real choices. GetOptions returns
    /// the same list.
    /// </summary>
    public Collections.IReadOnlyArray<Option<TValue>> GetNonDefaultOptions()
        => ReadOnly.Where(v => v?.IsDefault == false).WhereNotNull().ToReadOnly();


    public event EventHandler<ItemEventArgs<Option<TValue>>>? ItemSelectedChanged;

    public OptionPosition DefaultValuePosition { get; set; }

    protected override void OnBeginChanging(Collections.ICollectionBuilder<Option<TValue>> items)
    {
        base.OnBeginChanging(items);

        // The default is looked up first among the pending items, then in the current list. When
        // there is none, the order is left as it is.
        var defaultOption = items.LastOrDefault(i => i?.IsDefault == true)
            ?? ReadOnly.LastOrDefault(i => i?.IsDefault == true);
        if (defaultOption is null)
            return;

        switch (DefaultValuePosition)
        {
            // Runs only when the default is not already first. Example: [A, D, B] becomes [A, B],
            // then [D, A, B], then [D, null, A, B]. All nulls are removed first, so only one
            // separator remains.
            case OptionPosition.First when items.IndexOfEquivalent(defaultOption) != 0:
                items.Remove(defaultOption); // Remove it.
                while (items.Remove(null)) ;  // Remove any nulls.
                items.Insert(0, defaultOption); // Add it back in at the beginning.
                items.Insert(1, null); // Add a null in the second position.
                break;

            // The mirror case: [A, D, B] becomes [A, B, null, D].
            case OptionPosition.Last when items.IndexOfEquivalent(defaultOption) != items.Count - 1:
                items.Remove(defaultOption); // Remove it.
                while (items.Remove(null)) ; // Remove any nulls.
                items.Add(null); // Add a null on the end.
                items.Add(defaultOption); // Add the default value at the end.
                break;
        }
    }

    protected override void OnEndChanging(Collections.ICollectionChanges<Option<TValue>> items)
    {
        base.OnEndChanging(items);

        // Subscribe to the SelectedChanged event of added options.
        foreach (var item in items.Added)
        {
            if (item is null)
                continue;

            item.WeakSubscribe(nameof(item.SelectedChanged), HandleItemSelected);
        }
    }

    /// <summary>
    /// The sender is cast to the option type and checked with Guard.IsNotNull before it is passed
    /// on through ItemSelectedChanged.
    /// </summary>
    void HandleItemSelected(object? sender, EventArgs e)
    {
        var item = sender as Option<TValue>;
        Guard.IsNotNull(item);
        Notifier.RaiseEvent(ItemSelectedChanged, ItemEventArgs.Create(item));
    }

}

public static class Option
{
    public static Option<TValue> Create<TValue>(TValue? value, Action<TValue?>? isSelectedSetter = null, Func<TValue?, bool>? isSelectedGetter = null)
        => new(value, isSelectedSetter, isSelectedGetter);

    public static Option<TValue> Create<TValue>(string name, TValue value, bool isSelected = false)
        => new(name, value)
        {
            IsSelected = isSelected,
        };

    public static Option<TValue> Create<TValue>(string name, TValue value, Action<TValue?> isSelectedSetter, Func<TValue?, bool> isSelectedGetter)
        => new(name, value, isSelectedSetter, isSelectedGetter);
}
