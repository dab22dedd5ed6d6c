using OblaRo.Data;

namespace OblaRo.Models;

/// <summary>
/// A record of the case hierarchy: keyed by AutoId, named, stamped with who created and last
/// changed it, and relaying the changes of the records it is associated with (an attachment or a
/// limit) through the Associated events.
/// </summary>
public abstract class CaseRecord<TSelf> : Record<TSelf>, ICaseRecord
    where TSelf : CaseRecord<TSelf>
{
    private int _autoId;
    private string? _name;
    private int _createdBy;
    private DateTime _createdOn;
    private int? _modifiedBy;
    private DateTime? _modifiedOn;

    public event AsyncEventHandler? AssociatedChangedAsync;

    public event EventHandler? AssociatedChanged;

    public event EventHandler? AssociatedDeleted;

    public event EventHandler<CollectionChangeEventArgs>? AssociatedChildCollectionChanged;

    public event EventHandler? AssociatedAncestorsChanged;

    public event EventHandler? AssociatedDescendantsChanged;

    protected CaseRecord(IDataContext dataContext)
        : base(dataContext)
    {
        // A new record has a phantom key until it is stored.
        _autoId = GetNextPhantomPrimaryKey();
    }

    public override int PrimaryKey
    {
        get => AutoId;
        set => AutoId = value;
    }

    public int AutoId
    {
        get => _autoId;
        set
        {
            if (!Notifier.SetProperty(ref _autoId, value, out var oldValue))
                return;

            OnPrimaryKeyChanged(value, oldValue);
            OnPropertyChanged(nameof(PrimaryKey));
            OnPropertyChanged(nameof(AutoId));
        }
    }

    public string? Name
    {
        get => _name;
        set
        {
            if (!Notifier.SetProperty(ref _name, value))
                return;

            SetDirty();
            OnPropertyChanged(nameof(Name));
        }
    }

    public int CreatedBy
    {
        get => _createdBy;
        set => Notifier.SetProperty(ref _createdBy, value);
    }

    public DateTime CreatedOn
    {
        get => _createdOn;
        set => Notifier.SetProperty(ref _createdOn, value);
    }

    public int? ModifiedBy
    {
        get => _modifiedBy;
        set => Notifier.SetProperty(ref _modifiedBy, value);
    }

    public DateTime? ModifiedOn
    {
        get => _modifiedOn;
        set => Notifier.SetProperty(ref _modifiedOn, value);
    }

    /// <summary>
    /// Gives the record its default name, if it has one; false when no name was set.
    /// </summary>
    public virtual bool SetDefaultName() => false;

    protected override void FillSerializableFields(IDataFields fields)
    {
        base.FillSerializableFields(fields);

        fields.ForType<CaseRecord<TSelf>>()
            .Add("AutoId", r => r.AutoId, (r, v) => r.AutoId = v, DataKeyField.PrimaryKey)
            .Add("Name", r => r.Name, (r, v) => r.Name = v)
            .Add("CreatedBy", r => r.CreatedBy, (r, v) => r.CreatedBy = v)
            .Add("CreatedOn", r => r.CreatedOn, (r, v) => r.CreatedOn = v)
            .Add("ModifiedBy", r => r.ModifiedBy, (r, v) => r.ModifiedBy = v)
            .Add("ModifiedOn", r => r.ModifiedOn, (r, v) => r.ModifiedOn = v);
    }

    /// <summary>
    /// Starts relaying the changes of <paramref name="record"/> through the Associated events.
    /// </summary>
    protected void BindAssociatedRecord(IRecord record)
    {
        record.Changed += Associated_Changed;
        record.ChangedAsync += Associated_ChangedAsync;
        record.Deleted += Associated_Deleted;
        record.PrimaryKeySet += Associated_PrimaryKeySet;
        if (record is IParentRecordBase parent)
        {
            parent.DescendantsChanged += Associated_DescendantsChanged;
            parent.ChildCollectionChanged += Associated_ChildCollectionChanged;
        }
        if (record is IChildRecord child)
            child.AncestorsChanged += Associated_AncestorsChanged;
    }

    /// <summary>
    /// Stops relaying the changes of <paramref name="record"/>.
    /// </summary>
    protected void UnbindAssociatedRecord(IRecord record)
    {
        record.Changed -= Associated_Changed;
        record.ChangedAsync -= Associated_ChangedAsync;
        record.Deleted -= Associated_Deleted;
        record.PrimaryKeySet -= Associated_PrimaryKeySet;
        if (record is IParentRecordBase parent)
        {
            parent.DescendantsChanged -= Associated_DescendantsChanged;
            parent.ChildCollectionChanged -= Associated_ChildCollectionChanged;
        }
        if (record is IChildRecord child)
            child.AncestorsChanged -= Associated_AncestorsChanged;
    }

    /// <summary>
    /// Called when the associated record gets its key (when it is stored).
    /// </summary>
    protected virtual void OnAssociatedPrimaryKeyChanged(int currentValue, int previousValue)
    {
    }

    private void Associated_Changed(object? sender, EventArgs e) => AssociatedChanged?.Invoke(this, e);

    private Task Associated_ChangedAsync(object? sender, EventArgs e) => AssociatedChangedAsync.InvokeAsync(this, e);

    private void Associated_Deleted(object? sender, EventArgs e) => AssociatedDeleted?.Invoke(this, e);

    private void Associated_PrimaryKeySet(object? sender, ValueChangeEventArgs<int> e)
        => OnAssociatedPrimaryKeyChanged(e.Value, e.PreviousValue);

    private void Associated_DescendantsChanged(object? sender, EventArgs e) => AssociatedDescendantsChanged?.Invoke(this, e);

    private void Associated_AncestorsChanged(object? sender, EventArgs e) => AssociatedAncestorsChanged?.Invoke(this, e);

    private void Associated_ChildCollectionChanged(object? sender, CollectionChangeEventArgs? e)
        => AssociatedChildCollectionChanged?.Invoke(this, e);
}
