/*
 * Builds the text runs shown for a media-tree item, setting page-line numbers and times in a
 * configurable weight and marking clips changed by overlap removal. Non-record values show as
 * their ToString text, and a notebook with an attachment is labelled as that attachment. The class
 * is a Freezable so MediaLabelSettings can be bound when it sits in XAML resources. The static
 * GetInlines does the real work and is shared with MediaTreeInlinesMultiConverter.
 */
using System.Globalization;
using System.Windows.Data;
using OblaRo.Extensions;
using OblaRo.Logging;
using OblaRo.Models;
using System.Windows.Media;
using System.Windows.Documents;
using System.Windows;

namespace OblaRo.Converters;

[ValueConversion(
    sourceType: typeof(ICaseRecord),
    targetType: typeof(IEnumerable<Inline>))]
public class MediaTreeInlinesConverter : Freezable, IValueConverter
{
    public object Convert(
        object value,
        Type targetType,
        object parameter,
        CultureInfo culture)
    {
        try
        {
            var settings = this.MediaLabelSettings;

            // Null converts to null before the ToString path below can run.
            if (value == null)
            {
                return null;
            }

            if (!(value is ICaseRecord))
            {
                var target = value.ToString();

                // Text over 200 characters is cut to 197 plus "...", so a 250-character string
                // becomes exactly 200.
                if (target.Length > 200)
                {
                    target = target[0..197] + "...";
                }

                return (new Run(target)).Yield();
            }

            var record = (ICaseRecord)value;
            var notebook = record as Notebook;

            // A notebook with an attachment is labelled by the attachment; one without keeps its
            // own label.
            if (notebook?.Attachment != null)
            {
                record = notebook.Attachment;
            }

            return GetInlines(record, settings);
        }
        catch (Exception thrown)
        {
            Log.Handle(thrown);
        }

        return null;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        throw new NotImplementedException("The method or operation is not implemented.");
    }

    protected override Freezable CreateInstanceCore()
    {
        return new MediaTreeInlinesConverter();
    }

    public static readonly
        DependencyProperty
        MediaLabelSettingsProperty =
        DependencyProperty.Register(
        nameof(MediaLabelSettings),
        typeof(OblaRo.Settings.IMediaLabelSettings),
        typeof(MediaTreeInlinesConverter),
        new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));

    public OblaRo.Settings.IMediaLabelSettings MediaLabelSettings
    {
        get { return (OblaRo.Settings.IMediaLabelSettings)GetValue(MediaLabelSettingsProperty); }
        set { SetValue(MediaLabelSettingsProperty, value); }
    }

    public static IEnumerable<Inline>
        GetInlines(ICaseRecord record, OblaRo.Settings.IMediaLabelSettings settings)
    {
        // Without settings the page-line weight falls back to 700, the OpenType bold weight.
        int pageLineWeightValue =
            settings?.PageLineFontWeight ?? 700;

        if (record is TimelineScene)
        {
            var scene = (TimelineScene)record;
            var transcript = scene.Attachment;
            var info = scene.GetTimelineInfo();

            // A scene gets the timed label only with a transcript and a valid date range;
            // otherwise it skips the clip branch below and uses the generic label at the end.
            if (transcript != null)
            {
                var range = info.DateRange;

                if (range.IsValid)
                {
                    var inlines = new List<Run>
                    {
                        new Run(scene.Barcode),
                        new Run(" ("),
                        new Run(range.Begin.ToTranscriptDateTimeString(includeDate: false))
                        {
                            FontWeight = FontWeight.FromOpenTypeWeight(pageLineWeightValue)
                        },
                        new Run(" - " + info.Title + ")"),
                    };
                    return inlines;
                }
            }
        }
        else if (record is IMediaRecord && record is IRecordWithAttachment)
        {
            var media = (IMediaRecord)record;
            var scene = (IRecordWithAttachment)record;

            if (scene.Attachment is Designation)
            {
                var clip = (Designation)scene.Attachment;

                var inlines = new Inline[] { new Run(media.Barcode), new Run(" (") }
                    .Concat(GetInlines(clip, settings))
                    .Append(new Run(")"));

                if (clip.HasMetadata &&
                    clip.Metadata.TryGetValue(
                        OblaRo.Models.DesignationMetadata.RemoveOverlaps_IsOverlap,
                        out var isOverlap))
                {
                    // Metadata values are strings, so the flag is compared with true.ToString(),
                    // which is "True".
                    if (isOverlap == true.ToString())
                    {
                        // Every run, including the nested clip runs, is italicized; the sequence
                        // holds only Run objects already created, so the styling stays when the
                        // binding enumerates it again.
                        foreach (var inline in inlines)
                        {
                            inline.FontStyle = FontStyles.Italic;
                        }
                    }
                }

                return inlines;
            }
        }

        // A designation needs a limit and a grandparent, used as the deposition, to get the
        // page-line form "first - last name"; otherwise it uses the generic label.
        if (record is Designation)
        {
            var clip = (Designation)record;

            if (clip.Limit is Limit limit)
            {
                var deposition = clip.Parent?.Parent;

                if (deposition != null)
                {
                    var w = FontWeight.FromOpenTypeWeight(pageLineWeightValue);

                    var begin = new Run(limit.FirstPageLine.ToString()) { FontWeight = w };
                    var end = new Run(limit.LastPageLine.ToString()) { FontWeight = w };

                    Run[] inlines =
                    [
                        begin, new (" - "), end,
                        new (" "),
                        new (deposition.Name),
                    ];

                    if (clip.HasMetadata)
                    {
                        bool hasStartChanged = clip.Metadata.TryGetValue(
                            DesignationMetadata.RemoveOverlaps_IsStartChanged,
                            out var isStartChanged);
                        bool hasStopChanged = clip.Metadata.TryGetValue(
                            DesignationMetadata.RemoveOverlaps_IsStopChanged,
                            out var isStopChanged);

                        // The start and stop flags each style only their own page-line run, in the
                        // pink italic form.
                        if (hasStartChanged || hasStopChanged)
                        {
                            var pink = new SolidColorBrush(Color.FromRgb(255, 119, 136));
                            // Freezing makes the brush unmodifiable, so it can be shared by both
                            // runs and used from other threads.
                            pink.Freeze();

                            if (hasStartChanged && isStartChanged == true.ToString())
                            {
                                begin.Foreground = pink;
                                begin.FontStyle = FontStyles.Italic;
                            }
                            if (hasStopChanged && isStopChanged == true.ToString())
                            {
                                end.Foreground = pink;
                                end.FontStyle = FontStyles.Italic;
                            }
                        }
                    }

                    return inlines;
                }
            }
        }

        // Generic fallback for every record not handled above, truncated the same way as
        // non-record text.
        string label = record.GetLabel(settings);

        if (label.Length > 200)
        {
            label = label[0..197] + "...";
        }

        return
        [
            new Run(label)
        ];
    }
}
