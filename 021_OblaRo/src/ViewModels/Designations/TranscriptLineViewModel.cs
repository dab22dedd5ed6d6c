/*
 * Presents one transcript line to designation views: page and line labels, sync and pause state,
 * link and highlighter, and search hits. BindItem ties the line to the deposition segment whose
 * barcode id matches the line's video id, and it builds SyncInfo from the line's sync data.
 * TranscriptTimeRange then shifts the line's video range by that segment's start. TryFindText
 * appends hits to MatchInfo. A phrase that runs past the end of the line into the following one is
 * split into two spans, and the hit is also written into that following line's MatchInfo. Setters
 * raise change notices only on a real change, together with notices for the properties derived
 * from the changed value.
 */
using OblaRo.Collections;
using OblaRo.Media;
using OblaRo.Models;
using OblaRo.Settings;
using OblaRo.Threading;
using OblaRo.Transcripts;

namespace OblaRo.ViewModels.Designations;

[ServiceRegistration(CreationPolicy.PerDependency, typeof(ITranscriptLineViewModel))]
public class TranscriptLineViewModel : ItemViewModel<TranscriptLine>, ITranscriptLineViewModel
{
    #region Private Data

    private TranscriptLineSyncInfo _syncInfo;

    private TranscriptSearchMatchInfo _matchInfo;
    private Highlighter _highlighter = null!;
    private Link _link = null!;
    private Designation _designation = null!;
    private DepositionSegment _segment = null!;
    private bool _isFirstInSelection;
    private bool _isFirstInSegment;
    private bool _isActiveDesignation;
    private bool _forcePageNumber;
    private bool _isTextModified;

    #endregion

    #region Constructors

    /// <summary>
    /// MatchInfo starts as None so TryFindText always has a list to append to; sync stays unsynced
    /// until BindItem runs.
    /// </summary>
    public TranscriptLineViewModel(Deposition deposition, IViewModelContext viewModelContext)
        : base(viewModelContext)
    {
        Deposition = deposition;
        MatchInfo = TranscriptSearchMatchInfo.None;
        _syncInfo = TranscriptLineSyncInfo.Unsynced(false);
    }

    #endregion

    #region Public Methods

    /// <summary>
    /// Refreshes the two labels after the line's page or line number was changed elsewhere, since
    /// neither label has a backing field of its own.
    /// </summary>
    public void RaisePropertyChanged()
    {
        OnPropertyChanged(nameof(Page));
        OnPropertyChanged(nameof(PageLine));
    }

    /// <summary>
    /// Writes the new position into the bound line itself, so Item must be set; the labels are
    /// computed from it and need the notices.
    /// </summary>
    public void SetPageLine(PageLine pageLine)
    {
        Item!.PageLine = pageLine;
        OnPropertyChanged(nameof(Page));
        OnPropertyChanged(nameof(PageLine));
    }

    /// <summary>
    /// Debug text shaped like {TranscriptLineViewModel [page:line text] hash}, with the hash as
    /// eight hex digits.
    /// </summary>
    public override string ToString()
        => $"{{{GetType().Name} [{Item?.PageLine} {Item?.PrefixedText}] {GetHashCode():X8}}}";

    /// <summary>
    /// Adds hits to those already held rather than replacing them, and returns true only if this
    /// call found at least one, either inside the line or wrapping into wrapToNextLine. With
    /// case-insensitive search only the line text is lowered here; the search text is compared as
    /// given.
    /// </summary>
    public bool TryFindText(string text, bool isCaseSensitive, bool isWholeWord, ITranscriptLineViewModel? wrapToNextLine = null)
    {
        if (string.IsNullOrEmpty(text))
            return false;

        var source = (isCaseSensitive ? Item!.Text : Item!.Text?.ToLower()) ?? string.Empty;
        List<TranscriptSearchMatch>? matches = null;

        int index = 0;
        do
        {
            // Ranges are inclusive: 'cat' found at 4 covers 4..6.
            index = source.IndexOf(text, index);
            if (index >= 0)
            {
                var range = new RangeI(index, index + text.Length - 1);

                var match = new TranscriptSearchMatch(range, this);

                if (isWholeWord && !IsWholeWordAt(source, index, range.Length))
                {
                    // A rejected candidate advances by one, so a later start inside it is still
                    // tried.
                    index++;
                    continue;
                }

                matches ??= new List<TranscriptSearchMatch>();
                matches.Add(match);
                // Skipping the full length keeps hits from overlapping: without the whole-word
                // option, 'aa' in 'aaaa' gives hits at 0 and 2 only.
                index += text.Length;
            }
        }
        while (index < source.Length && index >= 0);

        var trimmedText = text.Trim();

        // A phrase containing a space may start near the end of this line and finish on the next
        // one; a prefixed next line is never joined.
        if (trimmedText.Contains(' ') && wrapToNextLine != null && !wrapToNextLine.Item!.IsPrefixed)
        {
            var targetSource = (isCaseSensitive ? wrapToNextLine.Item!.Text : wrapToNextLine.Item!.Text?.ToLower()) ?? string.Empty;

            // Only starts from here on can run past the end of this line. With 'the quick' (9
            // chars) and 'quick brown' (11), starts from -1 to 8 qualify, and 'quick' is found at
            // 4.
            var minMatchIdx = source.Length - text.Length + 1;
            var maxMatchIdx = source.Length - 1;

            // The lines are joined with one space, standing for the break the phrase crosses.
            var testSource = source + " " + targetSource;
            var testFragment = trimmedText.Split(' ')[0];

            var testIdx = testSource.IndexOf(testFragment);
            while (testIdx >= 0)
            {
                if (testIdx >= minMatchIdx && testIdx <= maxMatchIdx)
                {
                    if (testIdx + text.Length <= testSource.Length)
                    {
                        // Trace: 'the quick brown fox'.Substring(4, 11) is 'quick brown'. The
                        // first span runs 4..8 on this line, and the remainder, less the joining
                        // space, starts at 0 on the next line.
                        if (testSource.Substring(testIdx, text.Length) == text)
                        {
                            var range0 = new RangeI(testIdx, source.Length - 1);
                            var span0 = new TranscriptSearchMatchSpan(range0, this);

                            var range1Length = text.Length - 1 - span0.Range.Length;
                            var range1 = new RangeI(0, range1Length - 1);
                            var span1 = new TranscriptSearchMatchSpan(range1, wrapToNextLine);

                            var match = new TranscriptSearchMatch(ReadOnlyArray.Create(span0, span1));

                            matches ??= new List<TranscriptSearchMatch>();
                            matches.Add(match);

                            // The wrapped hit is stored on the next line as well so that line can
                            // show its half; the loop stops after the first wrapped hit.
                            var combinedMatches = ReadOnlyArray.ToReadOnly(wrapToNextLine.MatchInfo.Matches.Append(match));
                            wrapToNextLine.MatchInfo = new TranscriptSearchMatchInfo(combinedMatches);

                            break;
                        }
                    }
                }

                // Tries the next occurrence of the first word, stopping at the end of the joined
                // text.
                testIdx = testIdx < testSource.Length - 1 ? testSource.IndexOf(testFragment, testIdx + 1) : -1;
            }
        }

        if (matches == null)
            return false;

        // New hits go after the existing ones, and the assignment raises MatchInfoChanged.
        MatchInfo = new TranscriptSearchMatchInfo(ReadOnlyArray.ToReadOnly(MatchInfo.Matches.Concat(matches)));
        return true;
    }

    /// <summary>
    /// A hit is a whole word unless the character just before or just after it is a letter or a
    /// symbol; digits, spaces and punctuation count as boundaries. So 'cat' passes in 'cat,' and
    /// '3cat' but fails in 'cats' and '$cat'.
    /// </summary>
    private static bool IsWholeWordAt(string source, int index, int length)
    {
        if (index >= 1)
        {
            var prev = source[index - 1];
            if (char.IsLetter(prev) || char.IsSymbol(prev))
                return false;
        }

        var stop = index + length;
        if (stop < source.Length)
        {
            var next = source[stop];
            if (char.IsLetter(next) || char.IsSymbol(next))
                return false;
        }

        return true;
    }

    #endregion

    #region ITranscriptLineViewModel Members

    /// <summary>
    /// Copies display state into a new view model; Item is either shared or cloned according to
    /// deepCopy. IsFirstInSelection, ForcePageNumber and IsTextModified are not copied. Segment and
    /// SyncInfo are assigned after Item, so they end up with the source's values.
    /// </summary>
    public ITranscriptLineViewModel Clone(bool cloneItem, bool deepCopy)
        => new TranscriptLineViewModel(Deposition, ViewModelContext)
        {
            IsFirstInSegment = IsFirstInSegment,
            IsActiveDesignation = IsActiveDesignation,
            MatchInfo = MatchInfo,
            Highlighter = Highlighter,
            Item = cloneItem ? Item?.Clone(deepCopy) : Item,
            Link = Link,
            Designation = Designation,
            LineIndex = LineIndex,
            Segment = Segment,
            SyncInfo = SyncInfo
        };

    #endregion

    #region ItemViewModel Overrides

    /// <summary>
    /// The item must not be null. The segment is the first child whose barcode id equals the line's
    /// video id; with no match Segment is null and the sync info gets barcode id 0. A synced line
    /// without a score gets 0.0.
    /// </summary>
    protected override void BindItem(TranscriptLine? item)
    {
        base.BindItem(item);

        var segment = Deposition.Children.ReadOnly.FirstOrDefault(s => s.Limit?.SegmentBarcodeId == item!.VideoId);
        var segmentBarcodeId = segment?.Limit?.SegmentBarcodeId ?? 0;

        Segment = segment;

        if (item!.IsSynced)
            SyncInfo = TranscriptLineSyncInfo.Synced(item.VideoRange, segmentBarcodeId, item.SyncScore ?? 0.0);
        else
            SyncInfo = TranscriptLineSyncInfo.Unsynced(item.VideoRange, segmentBarcodeId);

        OnPropertyChanged(nameof(Segment));
    }

    #endregion

    #region Public Properties

    public DesignationSettings Settings => OblaRoContext.AppSettings.Designations;
    public Deposition Deposition { get; }

    public DepositionSegment? Segment
    {
        get => _segment;
        set
        {
            if (!Notifier.SetProperty(ref _segment!, value))
                return;

            OnPropertyChanged(nameof(Segment));
        }
    }

    public string Page
    {
        get
        {
            // Only the first line of a page shows its number unless ForcePageNumber is set; with
            // no item the label is empty.
            if (!ForcePageNumber && Item?.Line != 1)
                return string.Empty;

            return Item?.Page.ToString() ?? string.Empty;
        }
    }

    public string PageLine => $"{Item?.Page}:{Item?.Line:00}";

    public int LineIndex { get; set; }

    /// <summary>
    /// A pause shows only for synced lines whose duration reaches the threshold in the designation
    /// settings.
    /// </summary>
    public bool HasPause => Item?.IsSynced == true && Item?.Duration != null && Item.Duration >= Settings.PauseIndicatorThreshold;

    public bool HasLinkedMedia => LinkedMedia != null;
    /// <summary>
    /// True when the link is marked unlink or has no attachment; false when there is no link.
    /// </summary>
    public bool IsUnlink => Link?.Attributes?.Unlink == true || (Link != null && Link.Attachment == null);

    public bool IsFirstInSelection
    {
        get => _isFirstInSelection;
        set => Notifier.SetProperty(ref _isFirstInSelection, value);
    }

    public bool IsFirstInSegment
    {
        get => _isFirstInSegment;
        set => Notifier.SetProperty(ref _isFirstInSegment, value);
    }

    public bool IsActiveDesignation
    {
        get => _isActiveDesignation;
        set => Notifier.SetProperty(ref _isActiveDesignation, value);
    }

    public bool ForcePageNumber
    {
        get => _forcePageNumber;
        set => Notifier.SetProperty(ref _forcePageNumber, value);
    }

    /// <summary>
    /// Shifts the line's video range by its segment's start; empty when the line has no segment.
    /// </summary>
    public TimeRange TranscriptTimeRange
    {
        get
        {
            var segment = Segment;
            if (segment == null)
                return TimeRange.Empty;

            var lineVideoRange = Item!.VideoRange;
            return lineVideoRange.Offset(segment.TimeRange.Begin);
        }
    }

    public Highlighter Highlighter
    {
        get => _highlighter;
        set
        {
            if (!Notifier.SetProperty(ref _highlighter!, value))
                return;

            OnPropertyChanged(nameof(HasHighlighter));
            OnPropertyChanged(nameof(Highlighter));
        }
    }

    public Link Link
    {
        get => _link;
        set
        {
            if (!Notifier.SetProperty(ref _link!, value))
                return;

            OnPropertyChanged(nameof(HasLinkedMedia));
            OnPropertyChanged(nameof(LinkedMedia));
            OnPropertyChanged(nameof(IsUnlink));
            OnPropertyChanged(nameof(Link));
        }
    }

    public Designation? Designation
    {
        get => _designation;
        set
        {
            if (!Notifier.SetProperty(ref _designation!, value))
                return;

            OnPropertyChanged(nameof(Designation));
        }
    }

    public IMediaRecord? LinkedMedia => Link?.Attachment;
    public bool HasHighlighter => Highlighter != null;

    public bool IsTextModified
    {
        get => _isTextModified;
        set => Notifier.SetProperty(ref _isTextModified, value);
    }

    public bool IsSynced => SyncInfo.IsSynced;
    public bool IsSyncModified => SyncInfo.IsModified;

    public TranscriptLineSyncInfo SyncInfo
    {
        get => _syncInfo;
        set
        {
            if (!Notifier.SetProperty(ref _syncInfo, value))
                return;

            OnPropertyChanged(IsSynced, nameof(SyncInfo));
            OnPropertyChanged(IsSyncModified, nameof(SyncInfo));
            OnPropertyChanged(nameof(SyncInfo));
        }
    }

    public TranscriptSearchMatchInfo MatchInfo
    {
        get => _matchInfo;
        set
        {
            if (!Notifier.SetProperty(ref _matchInfo!, value))
                return;

            // The event fires before the property notice, and only on a real change.
            MatchInfoChanged?.Invoke(this, EventArgs.Empty);
            OnPropertyChanged(nameof(MatchInfo));
        }
    }

    #endregion

    #region ITranscriptLineViewModel Properties and Events

    public event EventHandler? MatchInfoChanged;

    #endregion
}
