/*
 * Maps media types and media-tree records to TreeIcon values and turns them into icon resource
 * keys made of a prefix plus the enum name. For records the type checks run in a fixed order and
 * the first match wins, and a record with a distinct attachment shows the attachment's icon
 * instead. The class is a Freezable so PauseIndicatorThreshold can be bound when the converter
 * sits in XAML resources. The static GetIcon overloads are shared with
 * MediaTreeIconMultiConverter.
 */
using OblaRo.Logging;
using OblaRo.Media;
using OblaRo.Models;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace OblaRo.Converters;

public class MediaTreeIconConverter : Freezable, IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        try
        {
            TreeIcon icon = TreeIcon.None;

            if (value is MediaType)
            {
                var type = (MediaType)value;

                icon = GetIcon(type);
            }
            else if (value is IRecord)
            {
                var record = (IRecord)value;
                // The threshold is read on each call, so the currently bound value is used.
                var pauseIndicatorThreshold = this.PauseIndicatorThreshold;

                icon = GetIcon(record, pauseIndicatorThreshold);
            }
            else
            {
                /* unsupported type */
            }

            // TreeIcon.None means no icon; returning null instead of a key leaves the icon empty.
            if (icon == TreeIcon.None)
            {
                return null;
            }

            return "OblaRo.Template.Icon.Media." + icon.ToString();
        }
        catch (Exception thrown)
        {
            // Failures in the icon rules are logged and swallowed, so a bad record only loses its
            // icon instead of breaking the tree's binding.
            Log.Handle(thrown);
        }

        return null;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        throw new NotImplementedException("The method or operation is not implemented.");
    }

    internal static TreeIcon GetIcon(IRecord record, TimeSpan pauseIndicatorThreshold)
    {
        // Checked first, so a link never reaches the attachment redirection below.
        if (record is Link link)
        {
            return link.Attributes?.IsTuned == true ?
                TreeIcon.LinkTuned :
                TreeIcon.Link;
        }

        if (record is IRecordWithAttachment)
        {
            var linkable = (IRecordWithAttachment)record;
            var attachment = linkable.Attachment;

            // A record whose attachment is a different record shows the attachment's icon, found
            // by recursing with the same threshold; an attachment equivalent to the record itself
            // falls through to the record's own rules.
            if (attachment != null && !((IEquivalence)linkable).IsEquivalent(attachment))
            {
                return GetIcon((IRecord)attachment, pauseIndicatorThreshold);
            }

            // A required but missing attachment is shown with the plain page icon.
            if (linkable.Attachment == null && linkable.IsAttachmentRequired)
            {
                return TreeIcon.Page;
            }
        }

        if (record is Audiovisual || record is AudiovisualSegment)
        {
            return TreeIcon.Audiovisual;
        }

        if (record is Clip)
        {
            var clip = (Clip)record;

            // Shared treatments combined with a locked pane layout get their own icon, checked
            // before either condition alone.
            if (clip.HasSharedTreatments() &&
                clip.Attributes?.IsPaneContentLocked == true)
            {
                return TreeIcon.TreatmentSplitClipLayoutLocked;
            }

            if (clip.HasSharedTreatments())
            {
                return TreeIcon.TreatmentSplitClip;
            }

            if (clip.Attributes?.IsPaneContentLocked == true)
            {
                return TreeIcon.DepositionSegmentLayoutLocked;
            }

            return TreeIcon.DepositionSegment;
        }

        if (record is Treatment)
        {
            var treatment = (Treatment)record;

            // For treatments, shared clips take precedence over shared treatments, and each is
            // paired with its locked-layout variant before the plain one.
            if (treatment.HasSharedClips() &&
                treatment.Attributes?.IsPaneContentLocked == true)
            {
                return TreeIcon.TreatmentSplitClipLayoutLocked;
            }

            if (treatment.HasSharedClips())
            {
                return TreeIcon.TreatmentSplitClip;
            }

            if (treatment.HasSharedTreatments() &&
                treatment.Attributes?.IsPaneContentLocked == true)
            {
                return TreeIcon.TreatmentSplitLayoutLocked;
            }

            if (treatment.HasSharedTreatments())
            {
                return TreeIcon.TreatmentSplit;
            }

            if (treatment.Attributes?.IsPaneContentLocked == true)
            {
                return TreeIcon.TreatmentLayoutLocked;
            }

            return TreeIcon.Treatment;
        }

        if (record is DesignationScript)
        {
            return TreeIcon.DesignationScript;
        }

        if (record is Deposition)
        {
            return TreeIcon.Deposition;
        }

        if (record is DepositionSegment)
        {
            return TreeIcon.DepositionSegment;
        }

        if (record is Designation)
        {
            var designation = (Designation)record;
            var limit = designation.Limit;

            if (limit != null)
            {
                // The pause indicator is off when the threshold is zero or negative, which is the
                // default; with a 5-second threshold, a MaxLineTime of 7 enables it and 4 does
                // not.
                bool pauseIndicatorEnabled =
                    (pauseIndicatorThreshold.TotalSeconds > 0D) &&
                    (limit.MaxLineTime >= pauseIndicatorThreshold.TotalSeconds);
                if (pauseIndicatorEnabled)
                {
                    // Both ends tuned beats either end alone; a limit with neither end tuned gets
                    // the plain pause icon.
                    if (limit.IsStartTuned && limit.IsStopTuned)
                    {
                        return TreeIcon.ClipPauseBeginEndTuned;
                    }
                    else if (limit.IsStartTuned)
                    {
                        return TreeIcon.ClipPauseBeginTuned;
                    }
                    else if (limit.IsStopTuned)
                    {
                        return TreeIcon.ClipPauseEndTuned;
                    }

                    return TreeIcon.ClipPause;
                }

                // Without the pause indicator the same tuning rules choose a clip icon; a limit
                // with neither end tuned, or no limit at all, gets the plain clip icon.
                if (limit.IsStartTuned && limit.IsStopTuned)
                {
                    return TreeIcon.ClipBeginEndTuned;
                }
                else if (limit.IsStartTuned)
                {
                    return TreeIcon.ClipBeginTuned;
                }
                else if (limit.IsStopTuned)
                {
                    return TreeIcon.ClipEndTuned;
                }
            }

            return TreeIcon.Clip;
        }

        if (record is OblaRo.Models.Document)
        {
            return TreeIcon.Document;
        }

        if (record is Page)
        {
            var page = (Page)record;

            // PDF is tested before TIFF; any page that is neither gets the JPG icon.
            if (page.IsPdf)
            {
                return TreeIcon.PagePdf;
            }

            if (page.IsTiff)
            {
                return TreeIcon.Page;
            }

            return TreeIcon.PageJpg;
        }

        if (record is MediaScript)
        {
            return TreeIcon.MediaScript;
        }

        if (record is TimelineScript)
        {
            return TreeIcon.TimelineScript;
        }

        if (record is Notebook)
        {
            var notebook = (Notebook)record;

            if (notebook.IsTargetNotebook)
            {
                return TreeIcon.TargetNotebook;
            }
            else if (notebook.IsNative)
            {
                return TreeIcon.None;
            }
            else
            {
                return TreeIcon.Notebook;
            }
        }

        if (record is Model ||
            record is ModelScene ||
            record is ModelTreatment)
        {
            return TreeIcon.Model;
        }

        if (record is ViewModels.PlaceholderRecord)
        {
            return TreeIcon.None;
        }

        return TreeIcon.None;
    }

    /// <summary>
    /// Icons for bare media types; Model, Object and Scene share the model icon, and unlisted types
    /// get None, which Convert turns into null.
    /// </summary>
    internal static TreeIcon GetIcon(MediaType type)
    {
        switch (type)
        {
            case MediaType.Document:
                return TreeIcon.Document;

            case MediaType.Page:
                return TreeIcon.Page;

            case MediaType.Treatment:
                return TreeIcon.Treatment;

            case MediaType.Model:
            case MediaType.Object:
            case MediaType.Scene:
                return TreeIcon.Model;

            case MediaType.DepositionSegment:
                return TreeIcon.DepositionSegment;

            default:
                return TreeIcon.None;
        }
    }

    /// <summary>
    /// Freezable requires this factory to create new instances when the converter is cloned or
    /// frozen.
    /// </summary>
    protected override Freezable CreateInstanceCore()
    {
        return new MediaTreeIconConverter();
    }

    /// <summary>
    /// Defaults to zero, which keeps the pause indicator off until a positive threshold is set.
    /// </summary>
    public static readonly
        DependencyProperty
        PauseIndicatorThresholdProperty =
        DependencyProperty.Register(
        nameof(PauseIndicatorThreshold),
        typeof(TimeSpan),
        typeof(MediaTreeIconConverter),
        new FrameworkPropertyMetadata(TimeSpan.Zero, FrameworkPropertyMetadataOptions.AffectsRender));

    public TimeSpan PauseIndicatorThreshold
    {
        get { return (TimeSpan)GetValue(PauseIndicatorThresholdProperty); }
        set { SetValue(PauseIndicatorThresholdProperty, value); }
    }
}
