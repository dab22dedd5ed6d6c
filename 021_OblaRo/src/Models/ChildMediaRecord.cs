/*
 * Base class for a media record that sits under a parent media record. It holds a barcode number,
 * file name, relative path, source reference, flags, a fixed media type and typed attributes. Most
 * setters go through Notifier.SetProperty, and only when the value changes do they mark the record
 * dirty and raise property notifications. The Barcode text is rebuilt from MediaId, which draws on
 * this record and its parent chain. So a change to BarcodeId, a new parent, or the parent's
 * BarcodeChanged event makes OnBarcodeChanged announce Barcode again and raise this record's own
 * BarcodeChanged.
 */
using System;
using Humanizer;
using OblaRo.Data;
using OblaRo.Media;
using OblaRo.Settings;

namespace OblaRo.Models;

public abstract class ChildMediaRecord<TSelf, TAttr, TParent, TChild>
    : CaseRecord<TSelf, TParent, TChild>, IChildMediaRecord<TAttr>
    where TSelf : ChildMediaRecord<TSelf, TAttr, TParent, TChild>
    where TAttr : MediaAttributes<TAttr>, new()
    where TParent : class, IParentMediaRecord
    where TChild : class, IChildMediaRecord
{
    private string _relativePath;
    private int _barcodeId;
    private TAttr _attributes = null;
    private MediaType _sourceMediaType;
    private MediaType _mediaType;
    private string _filename;
    private int _flags;
    private string _sourceId;

    public abstract IMediaSourceRecord MediaSourceRecord { get; }

    public event EventHandler BarcodeChanged;

    /// <summary>
    /// The media type is fixed here, because the MediaType setter rejects any value other than the
    /// current one.
    /// </summary>
    protected ChildMediaRecord(MediaType mediaType, IDataContext dataContext)
        : base(dataContext)
    {
        _mediaType = mediaType;
    }

    /// <summary>
    /// The setter uses a direct cast, so assigning a parent that is not a TParent throws
    /// InvalidCastException, while null passes through.
    /// </summary>
    IParentMediaRecord IChildMediaRecord.Parent
    {
        get => (IParentMediaRecord) Parent;
        set => Parent = (TParent) value;
    }

    /// <summary>
    /// A new MediaId is built on every read, so it always reflects the current BarcodeId and parent
    /// chain.
    /// </summary>
    public MediaId MediaId => new(this);

    public override bool IsParentRequired => true;

    public int BarcodeId
    {
        get
        {
            return _barcodeId;
        }

        set
        {
            // When SetProperty reports no change, the method returns early, so no dirty flag is
            // set and no events are raised.
            if (!Notifier.SetProperty(ref _barcodeId, value, out var oldValue))
            {
                return;
            }

            SetDirty();
            // The Barcode notification and BarcodeChanged event are raised before the BarcodeId
            // notification.
            OnBarcodeIdChanged(oldValue);
            OnPropertyChanged(nameof(BarcodeId));
        }
    }

    public virtual string Filename
    {
        get
        {
            return _filename;
        }

        set
        {
            if (!Notifier.SetProperty(ref _filename, value, out _))
            {
                return;
            }

            SetDirty();
            OnPropertyChanged(nameof(Filename));
        }
    }

    public string RelativePath
    {
        get
        {
            return _relativePath;
        }

        set
        {
            // Leading and trailing slashes of both kinds are stripped, and null becomes empty, so
            // "\scans\a\" is stored as "scans\a".
            value = value?.Trim('\\', '/') ?? string.Empty;

            if (!Notifier.SetProperty(ref _relativePath, value, out _))
            {
                return;
            }

            SetDirty();
            OnPropertyChanged(nameof(RelativePath));
        }
    }

    public string SourceId
    {
        get
        {
            return _sourceId;
        }

        set
        {
            if (!Notifier.SetProperty(ref _sourceId, value, out _))
            {
                return;
            }

            SetDirty();
            OnPropertyChanged(nameof(SourceId));
        }
    }

    public DatabaseId AttachmentDatabaseId
    {
        get
        {
            // SourceType is mapped to its level-1 media type and then to a record type, and
            // SourceId is parsed against that type. Any parse failure yields DatabaseId.Empty
            // instead of throwing.
            var l1Type = MediaRecord.ToType(SourceType.GetL1MediaType());

            return !DatabaseId.TryParse(l1Type, SourceId, out var result) ? DatabaseId.Empty : result;
        }
    }

    public MediaType SourceType
    {
        get
        {
            return _sourceMediaType;
        }

        set
        {
            if (!Notifier.SetProperty(ref _sourceMediaType, value, out _))
            {
                return;
            }

            SetDirty();
            // This hook is empty in this class and is called only after the value has actually
            // changed.
            OnAttachmentTypeChanged();
            OnPropertyChanged(nameof(SourceType));
        }
    }

    public string Barcode => MediaId.ToString();

    public virtual DateTime? AdmittedOn => GetAdmittedOn();

    /// <summary>
    /// This reads GetAdmittedOn rather than the virtual AdmittedOn, so a subclass must override
    /// GetAdmittedOn to change both.
    /// </summary>
    public bool IsAdmitted => GetAdmittedOn().HasValue;

    public int Flags
    {
        get
        {
            return _flags;
        }
        set
        {
            if (!Notifier.SetProperty(ref _flags, value, out _))
            {
                return;
            }

            SetDirty();
            OnPropertyChanged(nameof(Flags));
        }
    }

    public MediaType MediaType
    {
        get
        {
            return _mediaType;
        }

        set
        {
            // Only the constructor's value passes this guard, so deserializing a stored
            // "MediaType" that differs from it fails here.
            Guard.IsTrue(value == _mediaType, "isNotChangingMediaType");
            
            if (!Notifier.SetProperty(ref _mediaType, value, out _))
            {
                return;
            }

            SetDirty();
            OnPropertyChanged(nameof(MediaType));
        }
    }

    public TAttr Attributes
    {
        get => _attributes;
        // Unlike the other setters, this one calls neither SetDirty nor OnPropertyChanged.
        set => Notifier.SetProperty(ref _attributes, value);
    }

    IMediaAttributes IMediaRecord.Attributes => Attributes;

    /// <summary>
    /// Attributes are created lazily: the first call on a record without attributes stores a new
    /// TAttr and returns it.
    /// </summary>
    public TAttr GetAttributes()
    {
        var attr = Attributes;

        if (attr == null)
        {
            attr = new();
            Attributes = attr;
        }

        return attr;
    }

    public virtual string GetLabel(IMediaLabelSettings settings = null)
    {
        return Name ?? string.Empty;
    }

    public override string ToString()
    {
        // For example, this produces "{SomeType AB.3 0x0012ABCD}"; the doubled braces emit literal
        // braces.
        return $"{{{GetType().Name} {MediaId} 0x{GetHashCode():X8}}}";
    }

    public override bool CanHaveParent(IRecord parent)
    {
        if (!base.CanHaveParent(parent))
        {
            return false;
        }

        // The parent's child media type must equal this record's type. A non-media parent gives
        // null, which never matches.
        var parentType = (parent as IParentMediaRecord)?.MediaType.GetChildMediaType();
        
        return parentType == MediaType;
    }

    protected virtual void OnBarcodeIdChanged(int previousValue)
    {
        OnBarcodeChanged();
    }

    protected virtual void OnBarcodeChanged()
    {
        OnPropertyChanged(nameof(Barcode));
        Notifier.RaiseEvent(BarcodeChanged);
    }

    protected virtual DateTime? GetAdmittedOn()
    {
        return Parent?.AdmittedOn;
    }

    protected override void FillSerializableFields(IDataFields fields)
    {
        base.FillSerializableFields(fields);
        
        // Each entry pairs a field name with a getter and a setter, and Attributes is stored under
        // the name "Options".
        fields.ForType<ChildMediaRecord<TSelf, TAttr, TParent, TChild>>()
            .Add("MediaType",
                r => (int) r.MediaType,
                (r, v) => r.MediaType = (MediaType) v)
            .Add("Flags",
                r => r.Flags,
                (r, v) => r.Flags = v)
            .Add("Filename",
                r => r.Filename,
                (r, v) => r.Filename = v)
            .Add("BarcodeId",
                r => r.BarcodeId,
                (r, v) => r.BarcodeId = v)
            .Add("SourceId",
                r => r.SourceId,
                (r, v) => r.SourceId = v)
            .Add("SourceType",
                r => (int) r.SourceType,
                (r, v) => r.SourceType = (MediaType) v)
            .Add("Options",
                r => r.Attributes,
                (r, v) => r.Attributes = v);
    }

    protected override void BindParent(TParent parent)
    {
        base.BindParent(parent);
        // Subscribing lets a change to the parent's barcode refresh this record's Barcode, which
        // is built from the parent's MediaId.
        parent.BarcodeChanged += HandleParentBarcodeChanged;
    }

    protected override void UnbindParent(TParent parent)
    {
        base.UnbindParent(parent);
        // Unbinding tolerates a null parent, whereas BindParent assumes one is present.
        if (parent != null)
            parent.BarcodeChanged -= HandleParentBarcodeChanged;
    }

    protected override void OnParentChanged()
    {
        base.OnParentChanged();

        // A new parent changes both the identity and the barcode prefix, so both are announced.
        OnDatabaseIdChanged();
        OnBarcodeChanged();
    }

    protected override void OnPrimaryKeyChanged(int value, int previousValue)
    {
        base.OnPrimaryKeyChanged(value, previousValue);
        OnDatabaseIdChanged();
    }

    protected virtual void OnDatabaseIdChanged()
    {
        OnPropertyChanged(nameof(DatabaseId));
    }

    protected virtual void OnAttachmentTypeChanged()
    {
    }

    private void HandleParentBarcodeChanged(object sender, EventArgs e)
    {
        OnBarcodeChanged();
    }
}
