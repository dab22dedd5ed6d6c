using System.Collections.Immutable;
using System.Diagnostics.CodeAnalysis;

namespace OblaRo.Graphics.Media.Transcripts;

/// <summary>
/// One content line to be rendered as a row of the transcript. Unpaginated transcripts
/// use a single page (page 0); paginated transcripts carry the page each line belongs to.
/// Where a line is on screen and how it tracks the speech is carried as a
/// <see cref="TranscriptScrollState"/> value, returned by <see cref="TranscriptScrollModel"/>.
/// </summary>
/// <param name="Page">
/// The page this line belongs to, or <c>0</c> when the transcript isn't paginated.
/// </param>
/// <param name="Line">Zero-based index of the line within its page.</param>
/// <param name="Text">The text of the line, exactly as it should be rendered.</param>
/// <param name="SyncRange">
/// The time window during which this line is the line that tracks the spoken position.
/// </param>
/// <param name="Outdent">
/// How far to the left of the content region this line reads, in canvas-height units.
/// </param>
public sealed record TranscriptContentLine(
    int Page,
    int Line,
    string Text,
    TimeRange SyncRange,
    Color? Foreground = null,
    Color? Background = null,
    float Outdent = 0);

/// <summary>
/// An immutable, versioned snapshot of transcript content.
/// </summary>
/// <remarks>
/// Replacing a transcript with different text or timings creates a new instance with a higher Revision.
/// </remarks>
public sealed record TranscriptContent
{
    /// <summary>Stable identifier used to replace this snapshot.</summary>
    public required string ContentId { get; init; }

    /// <summary>Monotonically increasing version of <see cref="Lines"/> for <see cref="ContentId"/>.</summary>
    public int Revision { get; init; }

    /// <summary>Content lines, in order.</summary>
    public ImmutableArray<TranscriptContentLine> Lines { get; init; } = [];

    /// <summary>
    /// Contiguous lines that may become current. Other lines remain ordinary context.
    /// </summary>
    public RangeI SyncedLines { get; init; } = RangeI.Empty;

    /// <summary>Returns the timing metadata in line order for scroll calculations.</summary>
    public ImmutableArray<TimeRange> GetLineTimes()
    {
        // The capacity must equal the number of lines added, because MoveToImmutable throws unless
        // Count equals Capacity. The loop adds exactly one entry per line, so the two always
        // match.
        var times = ImmutableArray.CreateBuilder<TimeRange>(Lines.Length);

        foreach (var line in Lines)
            times.Add(line.SyncRange);

        // Returned times are in Lines order. FindCurrentLine relies on them being sorted by Begin.
        return times.MoveToImmutable();
    }
}

/// <summary>
/// Process-local cache for versioned transcript content.
/// </summary>
/// <remarks>
/// This store is intentionally ephemeral and bounded: once more than its capacity of
/// content revisions is registered, the oldest registrations are evicted first.
/// </remarks>
public static class TranscriptContentStore
{
    const int Capacity = 64;
    static readonly object _gate = new();
    static readonly Dictionary<string, TranscriptContent> _contents = new(StringComparer.Ordinal);
    static readonly Queue<string> _insertionOrder = new();

    /// <summary>
    /// Registers or replaces one versioned transcript snapshot.
    /// </summary>
    /// <remarks>
    /// Re-registering an existing content/revision pair retains its eviction position while
    /// replacing the snapshot.
    /// </remarks>
    public static void Register( TranscriptContent content )
    {
        // The key pairs an id with a revision, so each revision of one ContentId is cached and
        // evicted separately. For example, "intro" at revision 3 becomes "intro#3".
        var key = KeyFor( content.ContentId, content.Revision );

        lock (_gate)
        {
            // Only a new key is enqueued, so each key appears in the queue at most once and
            // re-registering keeps its place.
            if (!_contents.ContainsKey( key ))
            {
                _insertionOrder.Enqueue( key );

                // The new key sits at the back of the queue, so it is never the one removed here.
                // The 65th distinct registration evicts the first.
                while (_insertionOrder.Count > Capacity)
                    _contents.Remove( _insertionOrder.Dequeue() );
            }

            // The snapshot is written after eviction, so a replacement overwrites its entry in
            // place without touching the queue.
            _contents[key] = content;
        }
    }

    /// <summary>Attempts to resolve a previously registered content revision.</summary>
    public static bool TryGet( string contentId, int revision, [NotNullWhen( true )] out TranscriptContent? content )
    {
        // Reads take the lock too, because Dictionary does not support reading while another
        // thread writes.
        lock (_gate) {
            return _contents.TryGetValue( KeyFor( contentId, revision ), out content );
        }
    }

    static string KeyFor( string contentId, int revision ) => $"{contentId}#{revision}";
}

/// <summary>
/// Pure helpers for resolving the transcript's outdent (marginalia) width.
/// </summary>
public static class TranscriptIndent
{
    /// <summary>The 4:3 narrow threshold below which outdent is ignored.</summary>
    public const float NarrowAspect = 4f / 3f;
    /// <summary>
    /// This tolerance treats aspects up to about 1.338 as narrow. A 4:3 canvas such as 1440x1080
    /// (1.3333) gets no outdent, while 16:9 (1.778) does.
    /// </summary>
    const float AspectTolerance = 0.005f;

    /// <summary>
    /// Resolves a target outdent width from the already-fitted
    /// <paramref name="widestLineWidth"/> in display units. Returns <c>0</c> when outdent
    /// is disabled, the canvas is no wider than 4:3, or no width remains.
    /// </summary>
    public static float Resolve( float maxIndent, float canvasAspect, float availableWidth,
        float widestLineWidth ) =>
        !(maxIndent > 0f) || !(canvasAspect > NarrowAspect + AspectTolerance)
            ? 0f
            : Math.Clamp( availableWidth - widestLineWidth, 0f, maxIndent );
}

/// <summary>
/// Where the transcript sits on screen and how it tracks the spoken position — the value
/// <see cref="TranscriptScrollModel.GetState"/> computes from a position.
/// </summary>
/// <param name="LineOffset">
/// The line index (as a float) shown at the top of the content region. Whole numbers
/// align a line exactly with the top; fractional values glide smoothly between lines.
/// </param>
/// <param name="CurrentLine">The line being narrated, or <c>-1</c> if none.</param>
/// <param name="IsCurrentLineActive">True when the position is before the end of the current line's sync window.</param>
public readonly record struct TranscriptScrollState( float LineOffset, int CurrentLine, bool IsCurrentLineActive )
{
    /// <summary>
    /// True when a line is narrating.
    /// </summary>
    public bool HasCurrentLine => CurrentLine >= 0;
}

/// <summary>
/// Pure, render-independent calculation of how a transcript should scroll and which line
/// is being narrated, given the session position.
/// </summary>
/// <remarks>
/// The current line is the last line whose <see cref="TranscriptContentLine.SyncRange"/> has begun.
/// As its window opens, the scroll runs linearly from "the previous line at the top" to
/// "itself at the top" over the scroll duration. The first synced line simply rests at the top.
/// Kept free of timers and rendering so the same logic can back the live graphics, the
/// editor preview, and tests.
/// </remarks>
public static class TranscriptScrollModel
{
    /// <summary>
    /// Determines where the transcript should be scrolled to and which line is being narrated.
    /// </summary>
    /// <param name="lineTimes">The sync window per line, usually from <see cref="TranscriptContent.GetLineTimes"/>.</param>
    /// <param name="position">The current session position.</param>
    /// <param name="scrollDuration">The scroll duration; see <see cref="GetState(IReadOnlyList{TimeRange},TimeSpan,TimeSpan,RangeI)"/>.</param>
    /// <returns>See <see cref="GetState(IReadOnlyList{TimeRange},TimeSpan,TimeSpan,RangeI)"/>.</returns>
    public static TranscriptScrollState GetState( IReadOnlyList<TimeRange> lineTimes, TimeSpan position, TimeSpan scrollDuration ) =>
        GetState( lineTimes, position, scrollDuration, RangeI.Empty );

    /// <summary>
    /// Determines where the transcript should be scrolled to and which line is being narrated.
    /// </summary>
    /// <param name="lineTimes">The sync window per line, usually from <see cref="TranscriptContent.GetLineTimes"/>.</param>
    /// <param name="position">The current session position.</param>
    /// <param name="scrollDuration">
    /// The duration of each line's scroll into place. A non-positive value snaps the instant
    /// the line becomes current.
    /// </param>
    /// <param name="syncedLines">
    /// The contiguous line span that may become current. Lines outside the span cannot become
    /// current. <see cref="RangeI.Empty"/> permits any line.
    /// </param>
    /// <returns>
    /// A <see cref="TranscriptScrollState"/>. <see cref="TranscriptScrollState.CurrentLine"/> is the
    /// line being narrated (or <c>-1</c> if none). <see cref="TranscriptScrollState.LineOffset"/> is the
    /// line index (float) at the top of the content region.
    /// </returns>
    public static TranscriptScrollState GetState(
        IReadOnlyList<TimeRange> lineTimes,
        TimeSpan position,
        TimeSpan scrollDuration,
        RangeI syncedLines )
    {
        // With no lines there is no current line and nothing to scroll.
        if (lineTimes.Count == 0)
            return new TranscriptScrollState( LineOffset: 0, CurrentLine: -1, IsCurrentLineActive: false );

        var firstSyncedLine = 0;
        var lastSyncedLine = lineTimes.Count - 1;

        // End is used as an inclusive last index. Both ends are clamped into the line list, and
        // last never falls below first, so a span lying past the list collapses onto the final
        // line.
        if (!syncedLines.IsEmpty) {
            firstSyncedLine = Math.Clamp( syncedLines.Begin, 0, lastSyncedLine );
            lastSyncedLine = Math.Clamp( syncedLines.End, firstSyncedLine, lastSyncedLine );
        }

        // A result of -1 (no line begun yet) also falls into the "before the synced span" case
        // below.
        var current = FindCurrentLine( lineTimes, position );

        // Before the synced span has begun, rest at its first line with no current line.
        if (current < firstSyncedLine)
            return new TranscriptScrollState( LineOffset: firstSyncedLine, CurrentLine: -1, IsCurrentLineActive: false );

        // Past the span, the last synced line stays current. Its offset settles on itself, and
        // IsCurrentLineActive turns false once its window ends.
        if (current > lastSyncedLine)
            current = lastSyncedLine;

        // current is now within the list, so this index is valid.
        var currentTiming = lineTimes[current];

        // The first synced line rests at the top; any later line glides up from the previous
        // line's position to its own as its window opens.
        float offset = current == firstSyncedLine
            ? firstSyncedLine
            : current - 1 + Progress( position - currentTiming.Begin, scrollDuration );

        return new TranscriptScrollState( LineOffset: offset, CurrentLine: current, IsCurrentLineActive: position < currentTiming.End );
    }

    /// <summary>
    /// Locates the line to track: the line most recently begun, or <c>-1</c> when none has begun.
    /// </summary>
    /// <remarks>
    /// Binary search for the last line whose <c>Begin</c> is at or before the position;
    /// lines are sorted by <c>Begin</c>.
    /// </remarks>
    static int FindCurrentLine( IReadOnlyList<TimeRange> lineTimes, TimeSpan position )
    {
        var lo = 0;
        var hi = lineTimes.Count - 1;

        // Invariant: result, if any, lies in [lo, hi]; initialised to "no line has begun".
        var result = -1;

        while (lo <= hi)
        {
            // Writing the midpoint this way keeps lo + hi from overflowing on very large counts.
            var mid = lo + (hi - lo) / 2;

            // Using <= makes a line current at the exact instant it begins. Among lines with equal
            // Begin, the last one wins.
            if (lineTimes[mid].Begin <= position)
            {
                result = mid;
                lo = mid + 1;
            }
            else
            {
                hi = mid - 1;
            }
        }

        return result;
    }

    /// <summary>
    /// Progress through a scroll animation's own duration, clamped to [0, 1].
    /// </summary>
    static float Progress( TimeSpan elapsed, TimeSpan duration )
    {
        // A non-positive duration snaps straight to 1, which also avoids dividing by zero ticks.
        if (duration <= TimeSpan.Zero || elapsed >= duration)
            return 1f;

        // The division is done in double on ticks so long durations keep their precision before
        // the cast to float.
        return elapsed <= TimeSpan.Zero
            ? 0f
            : (float)(elapsed.Ticks / (double)duration.Ticks);
    }
}
