using OblaRo.Data;
using OblaRo.Media;
using OblaRo.Settings;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace OblaRo.Models;

/// <summary>
/// Base class for first-level media records.
/// </summary>
/// <typeparam name="TSelf">
/// The explicit type of the derived class.
/// </typeparam>
/// <typeparam name="TAttr">
/// The type that is used to store arbitrary information about an instance.
/// </typeparam>
/// <typeparam name="TChild">
/// An implementation of <see cref="IChildRecord"/> indicating the
/// implementation stored in the <see cref="CaseRecord{TSelf, TChild}.Children"/>
/// collection of this implementation.
/// </typeparam>
public abstract class L1Media<TSelf, TAttr, TChild>
    : CaseRecord<TSelf, TChild>, IL1Media<TSelf, TChild>
        where TSelf: L1Media<TSelf, TAttr, TChild>
        where TAttr: MediaAttributes<TAttr>, new()
        where TChild: class, IL2Media {

    /// <summary>
    /// Raised from OnIdChanged, because Barcode is derived from Id.
    /// </summary>
    public event EventHandler? BarcodeChanged;

    private string   _id;
    private string   _relativePath;
    private string   _filename;
    private TAttr    _options;
    private L1Flags  _flags;
    private string   _registeredFrom;
    private MediaType _mediaType;
    private DateTime? _admittedOn;

    /// <summary>
    /// The field is set directly because the MediaType setter only accepts the value already
    /// stored.
    /// </summary>
    protected L1Media(MediaType mediaType, IDataContext dataContext) : base(dataContext) {
        _mediaType = mediaType;
    }

    /// <inheritdoc />
    public abstract IMediaSourceRecord? MediaSourceRecord { get; }

    /// <inheritdoc />
    public virtual string GetLabel(IMediaLabelSettings? labelSettings = null)
        => this.GetLabel((labelSettings ?? new MediaTreeSettings()).L1LabelFields);

    /// <summary>
    /// Returns the attributes instance in a thread-safe way.
    /// </summary>
    /// <remarks>
    /// Unlike <see cref="Attributes"/>, this method generates a new attributes
    /// instance if this instance doesn't have one.
    /// </remarks>
    public TAttr GetAttributes() {

        // Creates attributes on first use. The Attributes setter does not call SetDirty, so this
        // alone leaves the record clean.
        var attributes = Attributes;

        if( attributes == null ) {
            attributes = new TAttr();
            Attributes = attributes;
        }

        return attributes;
    }

    /// <summary>
    /// Associates a line of text with this object
    /// </summary>
    /// <returns>A text representation of the current object.</returns>
    public override string ToString()
        => $"{{{GetType().Name} {MediaId} 0x{GetHashCode():X8}}}";

    /// <summary>Returns a value indicating if the specified flags are enabled
    /// on this record.</summary>
    /// <param name="flag">One or more bit flags.</param>
    /// <returns>
    /// <see langword="true"/> if <paramref name="flag"/> is set;
    /// otherwise <see langword="false"/>.
    /// </returns>
    public bool HasMediaFlag(uint flag)
        => Flags.HasFlag((L1Flags)flag);
    
    /// <summary>
    /// Loads all child records asynchronously (if they are not already stored in the in-memory
    /// cache <see cref="CaseRecord{TSelf,TChild}.Children"/>).
    /// </summary>
    /// <remarks>
    /// <para>If the <see cref="IRepositoryReadContext"/> has already retrieved the child records,
    /// it also synchronizes the serialization flags.</para>
    /// <para>This method is not thread-safe.</para>
    /// </remarks>
    /// <param name="repo">The transaction.</param>
    /// <param name="doNotUseChildCollection"><see langword="true"/> to ignore the current in-memory cache
    /// and instead each fetch the child records from the database to return as the collection; otherwise,
    /// <see langword="false"/> (the default). Do not set this to <see langword="true"/> if there are many
    /// children to query.</param>
    async Task<IReadOnlyArray<IL2Media>> IL1Media.GetChildren(IRepositoryReadContext repo, bool doNotUseChildCollection) {
        // Awaits the typed overload and returns its children as IL2Media. ConfigureAwait(false)
        // resumes without the caller's synchronization context.
        return await GetChildren(repo, doNotUseChildCollection).ConfigureAwait(false);
    }

    /// <summary>
    /// Every Id assignment passes through here. Values that differ only in what CleanBarcode
    /// removes count as unchanged.
    /// </summary>
    protected virtual string PrepareId(string id)
        => BarcodeHelper.CleanBarcode(id, false, true);

    /// <summary>
    /// Computes the date that the media record eas considered to be added to the case.
    /// Otherwise defines when the appointment was fixed in the data source.
    /// </summary>
    protected virtual DateTime? GetAdmittedOn() => null;


    #region ISerializable

    /// <summary>
    /// Every setter runs through the public properties. Loading therefore cleans Id, trims
    /// RelativePath, marks the record dirty and raises notifications. A stored MediaType that
    /// differs from the constructor's throws in the guard.
    /// </summary>
    protected override void FillSerializableFields(IDataFields fields) {
        base.FillSerializableFields(fields);
        fields.ForType<L1Media<TSelf, TAttr, TChild>>()
            .Add("ID", r => r.Id, (r, v) => r.Id = v)
            .Add("MediaType", r => (int)r.MediaType, (r, v) => r.MediaType = (MediaType)v)
            .Add("Filename", r => r.Filename, (r, v) => r.Filename = v)
            .Add("RelativePath", r => r.RelativePath, (r, v) => r.RelativePath = v)
            .Add("RegisteredFrom", r => r.RegisteredFrom, (r, v) => r.RegisteredFrom = v)
            .Add("AdmittedOn", r => r.AdmittedOn, (r, v) => r.AdmittedOn = v)
            .Add("Flags", r => (int)r.Flags, (r, v) => r.Flags = (L1Flags)v)
            .Add("Options", r => r.Attributes, (r, v) => r.Attributes = v)
            ;
    }

    #endregion

    #region L1MediaBase Members

    protected virtual void OnFilenameChanged() {
    }

    /// <summary>
    /// Overrides should call the base method, or Barcode listeners stop being notified.
    /// </summary>
    protected virtual void OnIdChanged(string previousValue) {
        OnPropertyChanged(nameof(Barcode));
        Notifier.RaiseEvent(BarcodeChanged);
    }

    public string? Id {
        get => _id;
        set {
            value = PrepareId(value);

            // An unchanged value returns early: nothing is marked dirty and no events are raised.
            if( !Notifier.SetProperty(ref _id, value, out var previousValue) ) {
                return;
            }

            SetDirty();
            OnIdChanged(previousValue);
            OnPropertyChanged(nameof(Id));
        }
    }
    
    public string? Filename {
        get => _filename;
        set {
            if( !Notifier.SetProperty(ref _filename, value, out _) ) {
                return;
            }

            SetDirty();
            OnFilenameChanged();
            OnPropertyChanged(nameof(Filename));
        }
    }

    public string? RelativePath {
        get => _relativePath;
        set {
            // Null becomes empty, and leading and trailing slashes of either kind are removed.
            // Example: "\a\b/" becomes "a\b".
            value = value?.Trim('\\', '/') ?? string.Empty;

            if( !Notifier.SetProperty(ref _relativePath, value, out _) ) {
                return;
            }

            SetDirty();
            OnPropertyChanged(nameof(RelativePath));
        }
    }

    public string? RegisteredFrom {
        get => _registeredFrom;
        set {
            if( !Notifier.SetProperty(ref _registeredFrom, value, out _) ) {
                return;
            }

            SetDirty();
            OnPropertyChanged(nameof(RegisteredFrom));
        }
    }

    /// <summary>
    /// Never null: a null Id yields an empty barcode.
    /// </summary>
    public string? Barcode => Id ?? string.Empty;
    public MediaId MediaId => new MediaId(this);

    public MediaType MediaType {
        get => _mediaType;
        set {

            // The media type is fixed at construction. Only a same-value assignment, such as
            // during loading, passes this check.
            Guard.IsTrue(value == _mediaType, "isNotChangingMediaType");

            if( !Notifier.SetProperty(ref _mediaType, value, out _) ) {
                return;
            }

            SetDirty();
            OnPropertyChanged(nameof(MediaType));
        }
    }

    public DateTime? AdmittedOn {
        get => _admittedOn;
        set {
            if( !Notifier.SetProperty(ref _admittedOn, value, out _) ) {
                return;
            }

            SetDirty();
            // IsAdmitted is derived from AdmittedOn, so it is notified as well.
            OnPropertyChanged(nameof(IsAdmitted));
            OnPropertyChanged(nameof(AdmittedOn));
        }
    }

    public bool IsAdmitted => AdmittedOn.HasValue;

    public bool IsHidden {
        get => Flags.HasFlag(L1Flags.IsHidden);
        set {

            // Goes through Flags, which marks the record dirty and notifies IsHidden. The call
            // below notifies again.
            if( value ) {
                Flags |= L1Flags.IsHidden;
            }
            else {
                Flags &= ~L1Flags.IsHidden;
            }

            OnPropertyChanged(nameof(IsHidden));
        }
    }

    public L1Flags Flags {
        get => _flags;
        set {
            if( !Notifier.SetProperty(ref _flags, value, out _) ) {
                return;
            }

            SetDirty();
            OnPropertyChanged(nameof(IsHidden));
            // IsFileShared is declared in the L1MediaWithFile subclass, so its name is given as a
            // string here.
            OnPropertyChanged("IsFileShared");
            OnPropertyChanged(nameof(Flags));
        }
    }

    public TAttr? Attributes {
        get => _options;
        // Raises the property change but does not call SetDirty.
        set => Notifier.SetProperty(ref _options, value);
    }

    IMediaAttributes? IMediaRecord.Attributes {
        get => Attributes;
    }

    #endregion
}
