/*
 * Defines the serialized option flags for a link, and a Link media record that points at another
 * media record through Attachment. Setting Attachment unbinds the previous record and copies the
 * target's id and type into SourceId and SourceType. It also sets Unlink to match whether there is
 * a target, and may fill in an empty Name. The static checks list which record types may be
 * attached.
 */
using OblaRo.Data;
using OblaRo.Media;
using OblaRo.Settings;
using System.Diagnostics.CodeAnalysis;

namespace OblaRo.Models;

/// <summary>
/// Each of the five flags is serialized under its property name.
/// </summary>
public class LinkAttributes : MediaAttributes<LinkAttributes>
{
    private bool _unlink;
    private bool _isTuned;
    private bool _isSplitScreen;
    private bool _hideVideo;
    private bool _hideText;

    public bool Unlink { get => _unlink; set => Notifier.SetProperty(ref _unlink, value); }

    public bool IsTuned { get => _isTuned; set => Notifier.SetProperty(ref _isTuned, value); }

    public bool IsSplitScreen { get => _isSplitScreen; set => Notifier.SetProperty(ref _isSplitScreen, value); }

    public bool HideVideo { get => _hideVideo; set => Notifier.SetProperty(ref _hideVideo, value); }

    public bool HideText { get => _hideText; set => Notifier.SetProperty(ref _hideText, value); }


    protected override void FillSerializableFields(IDataFields fields)
    {
        base.FillSerializableFields(fields);

        fields
            .ForType<LinkAttributes>()
            .Add(nameof(Unlink), r => r.Unlink, (r, v) => r.Unlink = v)
            .Add(nameof(IsTuned), r => r.IsTuned, (r, v) => r.IsTuned = v)
            .Add(nameof(IsSplitScreen), r => r.IsSplitScreen, (r, v) => r.IsSplitScreen = v)
            .Add(nameof(HideVideo), r => r.HideVideo, (r, v) => r.HideVideo = v)
            .Add(nameof(HideText), r => r.HideText, (r, v) => r.HideText = v);
    }
}

public class Link : L4Media<Link, LinkAttributes, Designation>, ILinkRecord
{
    public Link(IDataContext dataContext) : base(MediaType.Link, dataContext)
    {
    }

    /// <summary>
    /// With Name "Intro" and no attachment, the label is "Intro - Clear Link"; otherwise the
    /// attachment's Barcode follows the dash.
    /// </summary>
    public override string GetLabel(IMediaLabelSettings? labelSettings = null)
        => $"{Name} - {(Attachment is { } record ? record.Barcode : "Clear Link")}";

    private IMediaRecord? _attachment;
    public IMediaRecord? Attachment
    {
        get => _attachment;
        set
        {
            // The old value is kept so it can be unbound after the field changes; an unchanged
            // value returns before any of this runs.
            var orig = _attachment;
            if (!Notifier.SetProperty(ref _attachment, value, out _, suppressPropertyChanged: true)) return;
            if (orig != null)
                UnbindAssociatedRecord(orig);
            // Clearing the attachment nulls SourceId and resets SourceType to its default. The
            // next line creates Attributes if it is missing and sets Unlink to true exactly when
            // there is no attachment.
            SourceId = value?.DatabaseId.ToString();
            SourceType = value?.MediaType ?? default;
            (Attributes ??= new()).Unlink = value is null;
            if (value is null)
            {
                // Removing the attachment also clears the name.
                Name = null;
            }
            else
            {
                // A name is filled in only when none exists and AttachmentDatabaseId is empty. It
                // comes from the attachment's MediaId and is left unset if that id is empty.
                if (string.IsNullOrEmpty(Name))
                {
                    if (AttachmentDatabaseId.IsEmpty)
                    {
                        var attachmentMediaId = Attachment?.MediaId ?? MediaId.EmptyL1;
                        if (!attachmentMediaId.IsEmpty)
                            Name = attachmentMediaId.ToString();
                    }
                }
                // The new record is bound only after the old one has been unbound.
                BindAssociatedRecord(value);
            }
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// Missing Attributes counts as not unlinked, so only an explicit Unlink of true or an empty
    /// AttachmentDatabaseId makes this false.
    /// </summary>
    public bool IsAttachmentRequired => Attributes?.Unlink != true && !AttachmentDatabaseId.IsEmpty;
    public override IMediaSourceRecord? MediaSourceRecord => Attachment?.MediaSourceRecord;

    public static bool IsLinkableTarget([NotNullWhen(true)] IMediaRecord? record) =>
        record is Document or OblaRo.Models.Page or Treatment || IsLinkableAudiovisualTarget(record);

    public static bool IsLinkableAudiovisualTarget([NotNullWhen(true)] IMediaRecord? record) =>
        record is Audiovisual or AudiovisualSegment or Clip;

    public override void CopyTo(Link destination, bool doNotCopyPrimaryKey, bool deepCopy)
    {
        base.CopyTo(destination, doNotCopyPrimaryKey, deepCopy);
        // The attachment goes through the setter, so the destination also gets the binding, source
        // fields, Unlink and naming.
        destination.Attachment = Attachment;
    }

    public bool TuneBegin(TimeSpan beginTime)
    {
        // This returns false without changing anything when the time already matches and IsTuned
        // is set. Otherwise it sets the time, marks the link tuned and returns true.
        if (StartTime == beginTime && (Attributes?.IsTuned ?? false)) return false;
        StartTime = beginTime;
        GetAttributes().IsTuned = true;
        return true;
    }

    protected override void OnChanging(IRecord changed)
    {
        base.OnChanging(changed);

        // A changed link with a null attachment is ignored, so this path never clears Attachment.
        if (changed is Link link && link.Attachment is not null && !link.Attachment.IsEquivalent(Attachment))
            Attachment = link.Attachment;
    }
}
