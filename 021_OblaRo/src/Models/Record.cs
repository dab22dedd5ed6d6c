using System.Collections.Concurrent;
using OblaRo.Collections;
using OblaRo.Data;
using OblaRo.Extensions;
using OblaRo.Logging;
using OblaRo.Messaging;

namespace OblaRo.Models;

/// <summary>
/// Provides database table record specialization for a serializable entity.
/// </summary>
/// <typeparam name="TSelf">Type of the derived record type.</typeparam>
/// <remarks>
/// This specialization provides a convenient way to express a derived type's
/// primary key.
/// </remarks>
public abstract class Record<TSelf> :
    SerializableBase<TSelf>,
    IRecord
    where TSelf : Record<TSelf>
{
    #region constants

    /// <summary>
    /// Buffer in milliseconds passed to InvokeThrottled when raising the Changed and Deleted
    /// events.
    /// </summary>
    protected const int NotifyThrottleBufferMs = 250;

    #endregion

    #region fields

    /// <summary>
    /// The dictionary is created on first access to Metadata. HasMetadata checks IsValueCreated
    /// first, so querying it does not allocate.
    /// </summary>
    private readonly Lazy<ConcurrentDictionary<string, string>> _metadata = new();
    private          DatabaseId _databaseId;
    private          RecordKey  _recordKey;
    /// <summary>
    /// Key this record was last registered under with DataMessenger. It is reset on deletion so a
    /// later registration under the same key is not skipped.
    /// </summary>
    private          RecordKey  _registeredKey;
    private          bool       _isDirty;

    #endregion

    #region events

    /// <summary>
    /// Occurs when the value of the <see cref="PrimaryKey"/> property changes.
    /// </summary>
    public event EventHandler<ValueChangeEventArgs<int>>? PrimaryKeySet;

    //--------------------------------------------------------------------------
    
    /// <summary>
    /// Occurs when the record has been changed.
    /// </summary>
    public event AsyncEventHandler? ChangedAsync;

    //--------------------------------------------------------------------------
    
    /// <summary>
    /// Occurs when the record has been changed.
    /// </summary>
    public event EventHandler? Changed;

    //--------------------------------------------------------------------------

    /// <summary>
    /// Occurs when the record has been deleted.
    /// </summary>
    public event EventHandler? Deleted;

    #endregion

    #region properties

    /// <summary>
    /// Gets or sets the primary key value.
    /// </summary>
    public abstract int PrimaryKey { get; set; }

    //--------------------------------------------------------------------------
    
    /// <summary>
    /// Gets a value indicating whether the record is phantom.
    /// </summary>
    public bool IsPhantom => PrimaryKey <= 0;

    //--------------------------------------------------------------------------
    
    /// <summary>
    /// Gets a value indicating whether the record has parent.
    /// </summary>
    public virtual bool HasParent => false;

    //--------------------------------------------------------------------------
    
    /// <summary>
    /// Gets a value indicating whether the record has children.
    /// </summary>
    public virtual bool HasChildren => false;

    //--------------------------------------------------------------------------

    /// <summary>
    /// Gets the unique identifier of the record.
    /// </summary>
    public RecordKey RecordKey
    {
        get
        {
            // The cached key is checked against the current PrimaryKey on every read. A key
            // assignment, such as 0 to 42, yields a new RecordKey without explicit invalidation.
            var key = _recordKey;
            if (key.PrimaryKey != PrimaryKey)
            {
                key = OblaRo.Models.RecordKey.Create(this);
                _recordKey = key;
            }

            return key;
        }
    }

    //--------------------------------------------------------------------------

    /// <summary>
    /// Gets the unique identifier of the record within the database.
    /// </summary>
    public DatabaseId DatabaseId
    {
        get
        {
            var key = _databaseId;
            // The cache is also rebuilt when the last ancestor key differs from the PrimaryKey
            // seen through IParentRecord. That value is 0 when the record doesn't implement it. An
            // empty ancestor list gives 0, which matches.
            var primaryKeyMatch = key.PrimaryKey == PrimaryKey;
            var parentSame =
                key.AncestorPrimaryKeys.LastOrDefault() ==
                ((this as IParentRecord)?.PrimaryKey ?? 0);
            if (!primaryKeyMatch || !parentSame)
            {
                key = new DatabaseId(this);
                _databaseId = key;
            }

            return key;
        }
    }

    //--------------------------------------------------------------------------

    protected IDataContext DataContext { get; }

    //--------------------------------------------------------------------------

    protected IChangeMessenger? DataMessenger { get; private set; }

    //--------------------------------------------------------------------------

    /// <summary>
    /// Gets a value indicating whether the receiver has <see cref="Metadata"/>.
    /// </summary>
    public bool HasMetadata
        => _metadata.IsValueCreated &&
           Metadata.Keys.Any();

    //--------------------------------------------------------------------------
    
    /// <summary>
    /// Gets the metatdata.
    /// </summary>
    public ConcurrentDictionary<string, string> Metadata
        => _metadata.Value;

    //--------------------------------------------------------------------------

    /// <summary>
    /// Gets a value indicating whether the record has unsaved changes.
    /// </summary>
    /// <value><c>true</c> if the record has been modified and not saved.</value>
    public bool IsDirty
    {
        get => _isDirty;
        protected set => Notifier.SetProperty(ref _isDirty, value);
    }

    //--------------------------------------------------------------------------
    
    /// <summary>
    /// Gets a value indicating whether this instance is deleted.
    /// </summary>
    public bool IsDeleted { get; private set; }

    #endregion

    #region construction

    /// <summary>
    /// Initializes a new instance of the <see cref="Record{TSelf}"/> class.
    /// </summary>
    /// <param name="dataContext">Context that owns the record.</param>
    protected Record(
        IDataContext dataContext)
        :
        base(DataObjectType.Record)
    {
        // CloneEmpty creates new instances through this context.
        DataContext = dataContext;
    }

    #endregion

    #region methods

    /// <summary>
    /// The next phantom key for a new, unsaved record (see <see cref="Record.GetNextPhantomPrimaryKey"/>).
    /// </summary>
    protected static int GetNextPhantomPrimaryKey()
        => Record.GetNextPhantomPrimaryKey();

    //--------------------------------------------------------------------------

    /// <summary>
    /// Clears [is dirty].
    /// </summary>
    /// <remarks>
    /// This may need to be overriden to update child property dirty states.
    /// </remarks>
    public virtual void ClearDirty()
        => IsDirty = false;

    //--------------------------------------------------------------------------
    
    /// <summary>
    /// Determines whether the specified child can have child.
    /// </summary>
    /// <param name="child">The child.</param>
    public virtual bool CanHaveChild(
        IRecord child)
        => false;

    //--------------------------------------------------------------------------

    /// <summary>
    /// Determines whether the receiver can have the specified parent record.
    /// </summary>
    /// <param name="parent">Parent record in question.</param>
    /// <returns>
    /// true if the receiver can have the specified record as its parent;
    /// otherwise false.
    /// </returns>
    public virtual bool CanHaveParent(
        IRecord parent)
        => false;

    //--------------------------------------------------------------------------
    
    /// <summary>
    /// Copies the values of each field in the receiver to the destination.
    /// </summary>
    /// <param name="destination">Where to copy.</param>
    /// <param name="deepCopy">
    /// true to recursively duplicate any inner collections/objects so that
    /// mutations to them will not propagate to the original; otherwise false
    /// to copy only top-level references.
    /// </param>
    /// <remarks>
    /// Precondition: <paramref name="destination"/> is not null.
    /// </remarks>
    public sealed override void CopyTo(
        TSelf destination,
        bool deepCopy = false)
    {
        // This overload always copies the primary key.
        CopyTo(destination, false, deepCopy);
    }

    /// <summary>
    /// Copies the values of each field in the receiver to the destination.
    /// </summary>
    /// <param name="destination">Where to copy.</param>
    /// <param name="doNotSetPrimaryKey">
    /// true to skip assigning primary key value to <paramref name="destination"/>
    /// during copy.
    /// </param>
    /// <param name="deepCopy">
    /// true to recursively duplicate any inner collections/objects so that
    /// mutations to them will not propagate to the original; otherwise false
    /// to copy only top-level references.
    /// </param>
    /// <remarks>
    /// Precondition: <paramref name="destination"/> is not null.
    /// </remarks>
    public virtual void CopyTo(
        TSelf destination,
        bool doNotSetPrimaryKey,
        bool deepCopy)
    {
        // Copying onto itself is a no-op and registers nothing with the messenger.
        if (ReferenceEquals(destination, this))
        {
            return;
        }

        // Decide this before copying: once the primary key is copied, the two keys are equal and
        // the check would always fail.
        var addChangeReg =
            !doNotSetPrimaryKey &&
            destination.PrimaryKey != PrimaryKey;

        // With doNotSetPrimaryKey, only primary-key fields are skipped. All other fields are
        // copied.
        var dataFields =
            from df in DataFields
            where !doNotSetPrimaryKey || !df.IsPrimaryKey
            select df;
        foreach (var df in dataFields)
            df.CopyValue(this, destination, deepCopy);

        if (addChangeReg)
        {
            // The destination joins this record's messenger under its new key. Nothing happens
            // when this record has no messenger.
            DataMessenger?.Register(destination.GetChangeRegistrations(DataMessenger));
        }
    }

    void IRecord.CopyTo(
        IRecord destination,
        bool    doNotSetPrimaryKey,
        bool    deepCopy)
    {
        // A destination of another type is ignored without error.
        if (destination is TSelf d)
        {
            CopyTo(d, doNotSetPrimaryKey, deepCopy);
        }
    }

    //--------------------------------------------------------------------------

    void ICanCopyTo<IRecord>.CopyTo(
        IRecord destination,
        bool    deepCopy)
    {
        if (destination is TSelf d)
        {
            // A destination of another type is ignored. The primary key is always copied here.
            CopyTo(d, false, deepCopy);
        }
    }

    //--------------------------------------------------------------------------

    public sealed override TSelf Clone(bool deepCopy = false)
        => Clone(false, deepCopy);

    //--------------------------------------------------------------------------

    IRecord IRecord.Clone(
        bool doNotSetPrimaryKey,
        bool deepCopy)
        => Clone(doNotSetPrimaryKey, deepCopy);

    //--------------------------------------------------------------------------

    IRecord ICanClone<IRecord>.Clone(
        bool deepCopy)
        => Clone(doNotSetPrimaryKey: false, deepCopy);

    //--------------------------------------------------------------------------

    /// <summary>
    /// Clones this record into another instance of the same type.
    /// </summary>
    /// <param name="doNotSetPrimaryKey">
    /// true to skip assigning primary key value to the clone during copy.
    /// </param>
    /// <param name="deepCopy">
    /// true to recursively duplicate any inner collections/objects so that
    /// mutations to them will not propagate to the original; otherwise false
    /// to copy only top-level references.
    /// </param>
    public virtual TSelf Clone(
        bool doNotSetPrimaryKey,
        bool deepCopy)
    {
        // CloneEmpty returns null when the context cannot create the type. The guard stops that
        // case before copying.
        var clone = CloneEmpty();
        Guard.IsNotNull(clone);

        CopyTo(clone, doNotSetPrimaryKey, deepCopy);

        return clone;
    }

    //--------------------------------------------------------------------------

    /// <summary>
    /// Creates a new instance representing the receiver's type but containing
    /// no copied field values.
    /// </summary>
    /// <returns>
    /// New instance representing the receiver's type but containing no copied
    /// field values, or null if this operation is not supported.
    /// </returns>
    public override TSelf? CloneEmpty()
        => DataContext.CreateRecord<TSelf>();

    //--------------------------------------------------------------------------
    
    /// <summary>
    /// Determines whether the receiver and the specified object are considered
    /// to be equivalent with a given tolerance.
    /// </summary>
    /// <param name="other">
    /// Another instance with which to compare.
    /// </param>
    /// <param name="tolerance">Tolerance used for double comparisons.</param>
    /// <returns>
    /// true if the receiving instance is equivalent to the specified instance;
    /// otherwise, false.
    /// </returns>
    /// <remarks>
    /// <para>Precondition: This instance is not null.</para>
    /// </remarks>
    public override bool IsEquivalent(
        object    other,
        Tolerance tolerance)
    {
        // Runtime types must match exactly, so a derived type with the same key is not equivalent.
        // A null other returns false here.
        if (GetType() != other?.GetType())
        {
            return false;
        }

        // Only PrimaryKey is compared and the tolerance is unused. Two phantom records of the same
        // type with key 0 are equivalent.
        return
            other is Record<TSelf> record &&
            PrimaryKey == record.PrimaryKey;
    }

    //--------------------------------------------------------------------------
    
    /// <summary>Serves as a hash function for a object.</summary>
    /// <returns>
    /// A hash code for this instance that is suitable for use in hashing
    /// algorithms and data structures such as a hash table.
    /// </returns>
    public override int GetHashCode() => RecordKey.GetHashCode();

    //--------------------------------------------------------------------------

    /// <summary>
    /// Gets the message channels this instance is registered for.
    /// </summary>
    public IReadOnlyArray<ChangeRegistration> GetChangeRegistrations(
        IChangeMessenger messenger)
    {
        // If this instance is a phantom, it can't be equal to another of
        // the same type, so there can't be any change messages yet.
        if (IsPhantom)
        {
            // A phantom record gets no registrations, and DataMessenger stays unset.
            Log.Warning(
                "Attempted to register phantom record with data messenger.",
                LogAspect.Data);
            return ReadOnlyArray<ChangeRegistration>.Empty;
        }

        // Build the key outside the lock. The lock guards only DataMessenger and _registeredKey.
        var recordId = OblaRo.Models.RecordKey.Create(this);
        using (var locker = TimedLocker.Lock(SyncLock))
        {
            // A record binds to at most one messenger. A second, different messenger fails the
            // guard.
            var isNotDifferentMessenger =
                DataMessenger is null || 
                ReferenceEquals(DataMessenger, messenger);
            Guard.IsTrue(isNotDifferentMessenger);
            
            // Same messenger and same key means already registered, so return nothing and avoid
            // duplicate handlers. A changed key registers again.
            if (ReferenceEquals(DataMessenger, messenger) &&
                _registeredKey == recordId)
            {
                return ReadOnlyArray<ChangeRegistration>.Empty;
            }

            DataMessenger = messenger;
            _registeredKey = recordId;
        }

        // Registrations are built outside the lock, under the key current at this call.
        return GetChangeRegistrationsInternal(messenger);
    }

    //--------------------------------------------------------------------------
    
    protected virtual IReadOnlyArray<ChangeRegistration> GetChangeRegistrationsInternal(
        IChangeMessenger messenger)
    {
        // All three registrations share the key from this call. If the primary key changes,
        // GetChangeRegistrations must run again.
        var recordId = OblaRo.Models.RecordKey.Create(this);

        return new ChangeRegistration[]
        {
            new ChangeRegistration<RecordChangingDataMessage>(
                this,
                recordId,
                HandleRecordChangingMessage),
            new ChangeRegistration<RecordChangedDataMessage>(
                this,
                recordId,
                HandleRecordChangedMessage),
            new ChangeRegistration<RecordDeletedDataMessage>(
                this,
                recordId,
                HandleRecordDeletedMessage)
        }
        .AsReadOnlyArray();
    }

    //--------------------------------------------------------------------------

    /// <summary>
    /// Sets the <see cref="IsDirty"/> flag for the record.
    /// </summary>
    protected void SetDirty()
        => IsDirty = true;

    //--------------------------------------------------------------------------
    
    /// <summary>
    /// Called after the primary key has been set to a new value.
    /// </summary>
    /// <param name="value">New value.</param>
    /// <param name="previousValue">Previous value.</param>
    protected virtual void OnPrimaryKeyChanged(
        int value,
        int previousValue)
    {
        // The guard applies only when a positive key is involved. The key may only go from
        // non-positive to positive. For example, 0 to 42 passes, 42 to 43 fails the first guard, 5
        // to 0 fails the second, and 0 to -1 is not checked.
        if (previousValue > 0 || value > 0)
        {
            Guard.IsBetween(int.MinValue, 0, previousValue);
            Guard.IsBetween(1, int.MaxValue, value);
        }

        var args = new ValueChangeEventArgs<int>(value, previousValue);

        // Subscribers see the event only after the guards pass.
        PrimaryKeySet?.Invoke(this, args);
    }

    //--------------------------------------------------------------------------
    
    /// <summary>Actions the before modified by another instance.</summary>
    /// <param name="changed"></param>
    protected virtual void OnChanging(IRecord changed)
        => ((ICanCopyTo<IRecord>)changed).CopyTo(this, true);

    //--------------------------------------------------------------------------

    /// <summary>
    /// Called after the record has changed notification.
    /// </summary>
    protected virtual void OnChanged()
    {
    }

    //--------------------------------------------------------------------------

    /// <summary>
    /// Called after the record has deleted notification.
    /// </summary>
    protected virtual void OnDeleted()
    {
    }

    //--------------------------------------------------------------------------

    private async Task RaiseChanged()
    {
        // Synchronous handlers run before the async handlers are awaited.
        Changed?.Invoke(this, EventArgs.Empty);
        await ChangedAsync.InvokeAsync(this, EventArgs.Empty);
    }

    //--------------------------------------------------------------------------

    private void RaiseDeleted()
        => Deleted?.Invoke(this, EventArgs.Empty);

    //--------------------------------------------------------------------------
    
    private Task HandleRecordChangingMessage(
        object a,
        RecordChangingDataMessage msg,
        CancellationToken token)
        => TaskHelper.InvokeAndReturnAsTask(
            t => OnChanging(msg.Record),
            token);

    private void HandleRecordChangedMessage(
        object a,
        RecordChangedDataMessage msg)
    {
        // OnChanged runs for every message. Only raising the events is throttled.
        OnChanged();
        // With no subscribers, no throttled call is scheduled.
        if (Changed is not null || ChangedAsync is not null)
        {
            // The throttled task is not awaited here. Its failures are logged under
            // LogAspect.Exception.
            this.Notifier!
                .InvokeThrottled(
                    RaiseChanged,
                    NotifyThrottleBufferMs)
                .HandleFaulted(LogAspect.Exception);
        }
    }

    private void HandleRecordDeletedMessage(
        object a,
        RecordDeletedDataMessage msg)
    {
        using (var locker = TimedLocker.Lock(SyncLock))
        {
            // With the key cleared, a later GetChangeRegistrations under the same key registers
            // again. DataMessenger stays set, so only the same messenger can be used.
            _registeredKey = default;
        }

        // Set before OnDeleted so overrides and event handlers see IsDeleted as true.
        IsDeleted = true;
        OnDeleted();
        if (Deleted is not null)
        {
            this.Notifier!
                .InvokeThrottled(
                    RaiseDeleted,
                    NotifyThrottleBufferMs)
                .HandleFaulted(LogAspect.Exception);
        }
    }

    #endregion
}
