/*
 * Base for view models that wrap one item, holding the item, its display name, selection state and
 * a bring-into-view request event. Setting Item unbinds the old item, calls OnItemChanged, binds
 * the new one, raises ItemChanged and then announces DisplayName, HasItem and Item, so subclasses
 * hook in through BindItem, UnbindItem and OnItemChanged. The display name is an explicit value
 * when one is set, otherwise the generator's result for the current item.
 */
using OblaRo.Utils;

namespace OblaRo.ViewModels;

public abstract class ItemViewModelBase<TItem>
    :
    ViewModelBase,
    IItemViewModelBase<TItem>
    where TItem : class
{
    #region Fields
    private TItem? _item;
    private bool _isSelected;
    #endregion


    #region Events
    public event EventHandler<ChangeEventArgs>? ItemChanged;
    public event EventHandler<BringIntoViewRequestEventArgs>? BringIntoViewRequested;
    #endregion


    #region Constructors
    protected ItemViewModelBase(IViewModelContext viewModelContext)
        : base(viewModelContext) { }

    protected ItemViewModelBase(TItem item, string displayName, IViewModelContext viewModelContext)
        : this(item, viewModelContext)
    {
        DisplayName = displayName;
    }

    protected ItemViewModelBase(TItem item, Func<TItem, string> displayNameGenerator, IViewModelContext viewModelContext)
        : this(item, viewModelContext)
    {
        DisplayName = null;
        DisplayNameGenerator = displayNameGenerator;
    }

    protected ItemViewModelBase(TItem item, IViewModelContext viewModelContext)
        : base(viewModelContext)
    {
        DisplayName = null;
        Item = item;
    }
    #endregion


    #region Methods
    public override string ToString()
    {
        return DisplayName ?? base.ToString()!;
    }

    public override bool IsEquivalent(object? other, Tolerance tolerance)
    {
        if (other is not ItemViewModelBase<TItem> that)
        {
            return false;
        }

        // Equivalence is first left to the item's own check; when that gives no answer, Equals
        // decides, under which two null items are equal.
        if (Item.TryCheckEquivalence(that.Item, tolerance, out var result))
        {
            return result;
        }

        return Equals(Item, that.Item);
    }

    public virtual void BringIntoView(bool toTop = default)
    {
        RaiseBringIntoViewRequested(this, toTop);
    }

    protected override IEnumerable<NotifySuspensionScope> PropagateSuspension()
    {
        // Adds the item's own suspension scope when the item implements INotify, and drops the
        // null entry otherwise.
        return base.PropagateSuspension().Append((Item as INotify)?.BeginNotifySuspensionScope()).WhereNotNull();
    }

    protected void RaiseBringIntoViewRequested(ItemViewModelBase<TItem> item, bool toTop)
    {
        Notifier.RaiseEvent(BringIntoViewRequested, new(item, toTop));
    }

    protected virtual void BindItem(TItem item) { }

    protected virtual void UnbindItem(TItem item) { }

    protected virtual void OnItemChanged() { }

    /// <summary>
    /// For a null item the default name is an empty string.
    /// </summary>
    private static string DefaultDisplayNameGenerator(TItem item) => item?.ToString() ?? string.Empty;
    #endregion


    #region Properties
    protected Func<TItem, string>? DisplayNameGenerator
    {
        get => _displayNameGenerator;
        set
        {
            // DisplayName is announced as well because it is computed from the generator; setting
            // null with no explicit name leaves DisplayName null.
            if (!Notifier.SetProperty(ref _displayNameGenerator, value)) return;
            OnPropertyChanged(nameof(DisplayName));
            OnPropertyChanged(nameof(DisplayNameGenerator));
        }
    }
    private Func<TItem, string>? _displayNameGenerator = DefaultDisplayNameGenerator;

    public sealed override string? DisplayName
    {
        // An explicit name wins; for example a name of "A" is shown even when the generator would
        // give the item's own text.
        get => base.DisplayName ?? DisplayNameGenerator?.Invoke(Item);
        set => base.DisplayName = value;
    }


    public TItem? Item
    {
        get => _item;
        set
        {
            // Returns when the value is unchanged, so bind and unbind never run twice for the same
            // item.
            if (!Notifier.SetProperty(ref _item, value, out var oldItem)) return;

            if (oldItem is not null)
            {
                UnbindItem(oldItem);
            }

            OnItemChanged();

            if (value is not null)
            {
                BindItem(value);
            }

            Notifier.RaiseEvent(ItemChanged, new(oldItem, value));
            OnPropertyChanged(nameof(DisplayName));
            OnPropertyChanged(nameof(HasItem));
            OnPropertyChanged();
        }
    }

    object? IItemViewModel.Item => Item;

    public bool HasItem => _item is not null;


    public bool IsSelectable
    {
        get => _isSelectable;
        set
        {
            if (!Notifier.SetProperty(ref _isSelectable, value, out _)) return;
            // Turning selectability off also clears an existing selection, keeping the rule that
            // an unselectable item is never selected.
            if (!value && IsSelected)
            {
                IsSelected = false;
            }
            OnPropertyChanged();
        }
    }
    private bool _isSelectable = true;


    public bool IsSelected
    {
        get => _isSelected;
        set
        {
            // Requests to select an unselectable item are dropped, while deselecting is always
            // accepted.
            if (value && !IsSelectable)
            {
                return;
            }
            Notifier.SetProperty(ref _isSelected, value);
        }
    }
    #endregion
}
