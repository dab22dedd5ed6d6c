/*
 * Represents a clip record whose time comes from an optional Limit: TimeRange, Duration and the
 * default name all read it, and are empty, zero or null without one. Setting Limit binds the new
 * limit as an associated record and copies the clip's own ids onto it; OnDatabaseIdChanged copies
 * them again once the database assigns them. The clip keeps a shared annotation list whose first
 * entry is the clip itself, and any change to that list refreshes the shared annotation
 * attributes.
 */
using OblaRo.Collections;
using OblaRo.Data;
using OblaRo.Media;
using OblaRo.Settings;

namespace OblaRo.Models;

/// <summary>
/// A clip of an audiovisual segment: the video time of its limit, annotated like a treatment.
/// </summary>
public class Clip : L3MediaWithFile<Clip, ClipAttributes, AudiovisualSegment, INoMedia>, IClipRecord, IAnnotationRecord
{
    private Limit? _limit;

    public Clip(IDataContext dataContext)
        : base(MediaType.Clip, dataContext)
    {
        // The clip is the first entry of its own shared annotation list.
        SharedAnnotations = new RecordList<IAnnotationRecord>();
        // The list is filled before the handler is attached, so this first entry triggers no
        // attribute update.
        SharedAnnotations.SetItems(this);
        SharedAnnotations.ItemsChanging += HandleSharedAnnotationItemsChanging;
    }

    public override IMediaSourceRecord? MediaSourceRecord => Parent;

    public IRecordList<IAnnotationRecord> SharedAnnotations { get; }

    /// <summary>
    /// A clip needs a treatment file only once it shares annotations.
    /// </summary>
    public bool HasTreatmentFile => this.HasSharedAnnotations();

    public Limit? Limit
    {
        get => _limit;
        set
        {
            // SetProperty returns false when the value is unchanged, so re-setting the same limit
            // neither unbinds nor rebinds it.
            if (!Notifier.SetProperty(ref _limit, value, out var oldValue))
                return;

            if (oldValue is not null)
                UnbindAssociatedRecord(oldValue);

            if (value is not null)
            {
                // Ids are copied only once they are positive, i.e. assigned; an unsaved clip's ids
                // reach the limit later through OnDatabaseIdChanged.
                if (AutoId > 0)
                    value.L3Id = AutoId;
                if (L2Id > 0)
                    value.L2Id = L2Id;
                BindAssociatedRecord(value);
            }

            OnPropertyChanged();
        }
    }

    ILimit? IHasLimit.Limit
    {
        get => Limit;
        // The cast requires a Limit; any other ILimit implementation throws InvalidCastException.
        set => Limit = (Limit?)value;
    }

    public Limit CreateLimit() => new(DataContext);

    public TimeRange TimeRange => Limit?.TimeRange ?? TimeRange.Empty;

    public TimeSpan Duration => Limit?.Duration ?? TimeSpan.Zero;

    public override bool TryFindExistingMediaPath(out string? absolutePath)
        => this.TryFindExistingMediaPath(out absolutePath, DataContext);

    public override string GetLabel(IMediaLabelSettings? labelSettings = null)
        => this.GetDefaultLabel(labelSettings);

    public override string GetRelativeFolderPath()
        => this.GetDefaultRelativeFolderPath();

    public void SetDefaultFilename()
    {
        if (!string.IsNullOrWhiteSpace(Filename))
            return;

        if (this.TryGetDefaultFilename(out string? filename))
            Filename = filename;
    }

    /// <summary>
    /// The default name is the clip's time range, e.g. "00:00:01.50 - 00:00:12.25".
    /// </summary>
    public override bool SetDefaultName()
    {
        var name = GetDefaultName();
        // False both without a limit and when the name already matches, so callers learn whether
        // Name changed.
        if (name is null || name == Name)
            return false;

        Name = name;
        return true;
    }

    public bool HasDefaultName() => string.IsNullOrEmpty(Name) || Name == GetDefaultName();

    private string? GetDefaultName()
    {
        if (Limit is null)
            return null;

        const string Format = "hh\\:mm\\:ss\\.ff";
        var range = TimeRange;
        return $"{range.Begin.ToString(Format)} - {range.End.ToString(Format)}";
    }

    protected override void OnChanging(IRecord? changed)
    {
        base.OnChanging(changed);

        // When another clip's values are copied in, its shared list is adopted with its first
        // entry, the source clip itself, replaced by this clip; matching lists are left untouched.
        if (changed is Clip source &&
            !source.SharedAnnotations.IsSequenceEquivalent(SharedAnnotations))
        {
            SharedAnnotations.SetItems(source
                .SharedAnnotations
                .Skip(1)
                .Prepend<IAnnotationRecord>(this)
                .ToReadOnly());
        }
    }

    protected override void OnDatabaseIdChanged()
    {
        base.OnDatabaseIdChanged();

        if (Limit is { } limit)
        {
            if (AutoId > 0)
                limit.L3Id = AutoId;
            if (L2Id > 0)
                limit.L2Id = L2Id;
        }

        // As a treatment's: a file name that is already set is kept.
        SetDefaultFilename();
    }

    private void HandleSharedAnnotationItemsChanging(object? sender, CollectionChangeEventArgs<IAnnotationRecord> e)
        => this.UpdateSharedAnnotationAttributes();

    IAnnotationAttributes? IMediaRecord<IAnnotationAttributes>.GetAttributes() => GetAttributes();

    IAnnotationAttributes? IMediaRecord<IAnnotationAttributes>.Attributes => Attributes;
}
