using OblaRo.Collections;
using OblaRo.Data;
using OblaRo.Extensions;
using OblaRo.Logging;

namespace OblaRo.Models;

/// <summary>
/// Child record that sits in an ordered parent's Children. It sorts by DisplayOrder, then AutoId,
/// and tracks its last saved order and parent to detect changes.
/// </summary>
public abstract class CaseRecord<TSelf, TParent, TChild>(IDataContext dataContext)
    : CaseRecord<TSelf, TChild>(dataContext), IChildRecord<TSelf, TParent>
    where TSelf : CaseRecord<TSelf, TParent, TChild>
    where TParent : class, IParentRecord
    where TChild : class, IChildRecord
{
    #region variables

    TParent? _parent;
    int _displayOrder;
    int _previousDisplayOrder;
    IParentRecord? _previousParent;
    #endregion

    #region events

    public event EventHandler? AncestorsChanged;
    #endregion

    #region sorting

    int IComparable.CompareTo(object? obj)
    {
        // Anything that is not a TSelf becomes null, so this record sorts after it.
        return CompareTo(obj as TSelf);
    }

    /// <summary>
    /// Comparer&lt;int?&gt; orders null before any number, so a null other returns 1. Example:
    /// equal DisplayOrder 2, AutoId 5 against 7 gives -1.
    /// </summary>
    public int CompareTo(TSelf? other)
    {
        if (other == this)
            return 0;

        int result = Comparer<int?>.Default.Compare(DisplayOrder, other?.DisplayOrder);

        if (result != 0)
            return result;

        return Comparer<int?>.Default.Compare(AutoId, other?.AutoId);
    }
    #endregion

    #region methods

    /// <summary>
    /// The Previous* setters call SetDirty, so they must run before base.ClearDirty. Otherwise the
    /// record would end up dirty again. Afterwards IsDisplayOrderDirty and IsParentPrimaryKeyDirty
    /// are false.
    /// </summary>
    public override void ClearDirty()
    {
        PreviousDisplayOrder = DisplayOrder;
        PreviousParent = Parent;

        base.ClearDirty();
    }

    public async Task<bool> HasNextSibling(IRepositoryReadContext repo)
    {
        if (Parent is not IParentRecord parent)
            return false;

        var idx = await GetChildIndex(repo);

        // Example: with ChildCount 3, indices 0 and 1 have a next sibling.
        return idx < parent.ChildCount - 1;
    }

    public async Task<bool> HasPreviousSibling(IRepositoryReadContext repo)
    {
        if (Parent is not IParentRecord parent)
            return false;

        var index = await GetChildIndex(repo);

        return index > 0;
    }

    /// <summary>
    /// Returns -1 when there is no parent or this record is not found. The match uses equivalence,
    /// not reference identity.
    /// </summary>
    public async Task<int> GetChildIndex(IRepositoryReadContext repo)
    {
        if (Parent is not TParent parent)
            return -1;

        var index = parent.Children.ReadOnly.IndexOfEquivalent(this);

        // Children are loaded at most once here. If this record is absent from an already loaded
        // list, no reload is triggered.
        if (index < 0 && !parent.HasLoadedChildren)
        {
            await parent.LoadChildren(repo);
            index = parent.Children.ReadOnly.IndexOfEquivalent(this);
        }
        if (index < 0)
            Log.Warning("Cannot determine child index.");

        return index;
    }

    async Task<IChildRecord?> IChildRecord.GetPreviousSibling(IRepositoryReadContext repo) => await GetPreviousSibling(repo);
    async Task<IChildRecord?> IChildRecord.GetNextSibling(IRepositoryReadContext repo) => await GetNextSibling(repo);
    public async Task<TSelf?> GetNextSibling(IRepositoryReadContext repo)
    {
        // The child count may shrink between the range check and GetChildAt. The catch below
        // covers that case.
        try
        {
            var index = await GetChildIndex(repo);

            if (Parent == null || !index.IsBetween(0, Parent.ChildCount - 2))
                return null;

            // Returns null when the sibling is of another type.
            return await Parent.GetChildAt(index + 1, repo) as TSelf;
        }
        catch (ArgumentOutOfRangeException)
        {
            /* Race condition:
             * This will occur if a child is removed after we check the child index count,
             * but before we retrieve the next sibling.
             * Just ignore the exception and return null. */
        }
        return null;
    }

    public async Task<TSelf?> GetPreviousSibling(IRepositoryReadContext repo)
    {
        try
        {
            var index = await GetChildIndex(repo);

            if (Parent == null || !index.IsBetween(1, Parent.ChildCount - 1))
                return null;

            return await Parent.GetChildAt(index - 1, repo) as TSelf;
        }
        catch (ArgumentOutOfRangeException)
        {
            /* Race condition:
             * This will occur if a child is removed after we check the child index count,
             * but before we retrieve the previous sibling.
             * Just ignore the exception and return null. */
        }
        return null;
    }

    /// <summary>
    /// A null parent is never accepted. When the current Parent is null, the check below yields
    /// null, not false, so any TParent is accepted even if reparenting is not allowed.
    /// </summary>
    public override bool CanHaveParent(IRecord? parent)
    {
        if (parent == null)
            return false;

        if (!CanBeReparented)
        {
            // If we can't change our parent then we can only save ourselves
            // if the specified parent is our current parent.

            if (Parent?.IsEquivalent(parent) == false)
                return false;
        }
        return parent is TParent;  // Our parent type must match that of the specified parent
    }
    #endregion

    #region serialization

    protected override void FillSerializableFields(IDataFields fields)
    {
        base.FillSerializableFields(fields);

        fields.ForType<CaseRecord<TSelf, TParent, TChild>>()
            .Add("DisplayOrder", r => r.DisplayOrder, (r, v) => r.DisplayOrder = v);
    }
    #endregion

    #region handlers

    /// <summary>
    /// Descendants listen to their parent's AncestorsChanged, so a change anywhere up the chain
    /// reaches every descendant.
    /// </summary>
    protected virtual void BindParent(TParent parent)
    {
        if (parent == null)
            return;

        parent.Changed += HandleParentChanged;

        //  We can have a grand parent if our parent is a child record.

        if (parent is IChildRecord childParent)
            childParent.AncestorsChanged += HandleParentAncestorsChanged;
    }

    /// <summary>
    /// Must detach exactly what BindParent attached, or the old parent keeps this record alive and
    /// keeps raising its events.
    /// </summary>
    protected virtual void UnbindParent(TParent? parent)
    {
        if (parent == null)
            return;

        parent.Changed -= HandleParentChanged;

        //  We can have a grand parent if our parent is a child record.

        if (parent is IChildRecord childParent)
            childParent.AncestorsChanged -= HandleParentAncestorsChanged;
    }

    /// <summary>
    /// Setting Parent to null leaves ParentPrimaryKey at its last value.
    /// </summary>
    protected virtual void OnParentChanged()
    {
        if (Parent != null)
            ParentPrimaryKey = Parent.PrimaryKey;
    }

    /// <summary>
    /// The base deletion runs first, then this record is dropped from its parent's Children.
    /// </summary>
    protected override void OnDeleted()
    {
        base.OnDeleted();

        // Remove ourself from any parent we may have.

        Parent?.Children.Remove(this);
    }

    void RaiseAncestorsChanged()
    {
        AncestorsChanged?.Invoke(this, EventArgs.Empty);
    }

    #region parent handlers

    void HandleParentAncestorsChanged(object? sender, EventArgs e)
    {
        RaiseAncestorsChanged();
    }

    void HandleParentChanged(object? sender, EventArgs e)
    {
        RaiseAncestorsChanged();
    }
    #endregion
    #endregion

    #region properties

    public abstract int ParentPrimaryKey { get; set; }
    public abstract bool IsParentRequired { get; }

    public TParent? Parent
    {
        get => _parent;
        set
        {
            if (!Notifier.SetProperty(ref _parent, value, out var oldValue))
                return;

            // Unbind before bind so the old parent's events no longer reach this record.
            // ParentPrimaryKey is updated before handlers attach.
            UnbindParent(oldValue);
            OnParentChanged();
            if (value != null)
                BindParent(value);

            OnPropertyChanged(nameof(Parent));
        }
    }
    IParentRecord? IChildRecord.Parent
    {
        get => Parent;
        // Throws InvalidCastException for an IParentRecord that is not a TParent.
        set => Parent = (TParent?)value;
    }
    IParent? IHasParent.Parent => Parent;


    /// <summary>
    /// Gets a value that indicates whether we can change our parent
    /// once it has been set. Lookup tables are an example of when this would be true.
    /// </summary>
    public virtual bool CanBeReparented => false;

    public int DisplayOrder
    {
        get => _displayOrder;
        set
        {
            if (!Notifier.SetProperty(ref _displayOrder, value))
                return;

            SetDirty();
            OnPropertyChanged(nameof(IsDisplayOrderDirty));
            OnPropertyChanged(nameof(DisplayOrder));
        }
    }

    public int PreviousDisplayOrder
    {
        get => _previousDisplayOrder;
        private set
        {
            if (!Notifier.SetProperty(ref _previousDisplayOrder, value))
                return;

            SetDirty();
            OnPropertyChanged(nameof(IsDisplayOrderDirty));
            OnPropertyChanged(nameof(PreviousDisplayOrder));
        }
    }

    public IParentRecord? PreviousParent
    {
        get => _previousParent;
        private set
        {
            if (!Notifier.SetProperty(ref _previousParent, value))
                return;

            SetDirty();
            OnPropertyChanged(nameof(IsParentPrimaryKeyDirty));
            OnPropertyChanged(nameof(PreviousParent));
        }
    }

    /// <summary>
    /// Compares DatabaseId, so switching to another object with the same id is not dirty. Two null
    /// parents are also not dirty.
    /// </summary>
    public bool IsParentPrimaryKeyDirty => PreviousParent?.DatabaseId != Parent?.DatabaseId;
    public bool IsDisplayOrderDirty => PreviousDisplayOrder != DisplayOrder;

    public Type ParentType => typeof(TParent);
    /// <summary>
    /// A ParentPrimaryKey of 0 means no parent, so RecordKey.Empty is returned.
    /// </summary>
    public RecordKey ParentKey => ParentPrimaryKey == 0 ? RecordKey.Empty : RecordKey.Create(ParentType, ParentPrimaryKey);
    /// <summary>
    /// Based on the Parent object, not on ParentPrimaryKey. A record with only a key set reports
    /// false.
    /// </summary>
    public override bool HasParent => Parent != null;
    #endregion
}
