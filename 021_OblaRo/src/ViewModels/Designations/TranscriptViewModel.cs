/*
 * Keeps the transcript's line view models and runs find and replace over them. FindAll asks each
 * line to find the search text, passing the next line so a match can continue onto it, and gathers
 * every match once into SearchResults in transcript order. Find, FindNext and FindPrevious step
 * through those results from the active match, or from an anchor line, and move the top line to
 * the match. The ActiveMatch setter is the single place that marks and unmarks the active match on
 * its lines. Replace rewrites the text of one or two lines and shifts the offsets of the remaining
 * matches on the edited line. Changing the search text discards all results; toggling case or
 * whole-word matching searches again.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

using Humanizer;

using OblaRo.Collections;
using OblaRo.Extensions;
using OblaRo.Messaging;
using OblaRo.Models;
using OblaRo.Settings;
using OblaRo.Transcripts;

namespace OblaRo.ViewModels.Designations;

[ServiceRegistration(CreationPolicy.PerDependency, typeof(ITranscriptViewModel))]
public class TranscriptViewModel : ViewModelBase, ITranscriptViewModel
{
    #region Events

    /// <summary>
    /// Raised only after TranscriptTopLine has been set, by GoToSelectedPage or by a find step.
    /// </summary>
    public event EventHandler? Navigated;

    #endregion

    #region Properties

    public ObservableList<ITranscriptLineViewModel> Lines { get; } = [];

    /// <summary>
    /// Ordered by line, then by begin offset within the line; a match that spans two lines appears
    /// once, under its first line.
    /// </summary>
    public ObservableList<TranscriptSearchMatch> SearchResults { get; } = [];

    #endregion

    public TranscriptViewModel(IViewModelContext viewModelContext) : base(viewModelContext)
    {
        this.SetViewSynchronizationEnabled(Lines, true);
    }

    #region Methods

    /// <summary>
    /// Old results are cleared first because they reference the previous line view models; a
    /// present search is then rerun quietly against the new lines.
    /// </summary>
    public void SetLines(IReadOnlyArray<ITranscriptLineViewModel> lines)
    {
        ClearSearchResults();
        Lines.SetItems(lines);
        
        if (!string.IsNullOrWhiteSpace(SearchText))
            FindAll(notify: false);
    }

    /// <summary>
    /// The first line in transcript order whose page equals the selected page becomes the top line;
    /// with no page selected, or no such line, nothing changes and Navigated is not raised.
    /// </summary>
    public void GoToSelectedPage()
    {
        if (SelectedPageNumber is not { } pageNumber)
            return;

        foreach (var viewModel in Lines.ReadOnly)
        {
            if (viewModel.Item.Page == pageNumber)
            {
                TranscriptTopLine = viewModel;

                Navigated?.Invoke(this, EventArgs.Empty);

                return;
            }
        }
    }

    public void FindAll() => FindAll(notify: true);

    /// <summary>
    /// notify only decides whether the status goes to the app messenger; SearchStatus is set either
    /// way. With no lines or blank text, results are cleared and the status stays empty.
    /// </summary>
    private void FindAll(bool notify)
    {
        ClearSearchResults();

        var lines = Lines.ReadOnly;
        var text = SearchText;

        if (lines.Count == 0 || string.IsNullOrWhiteSpace(text))
        {
            OnPropertyChanged(nameof(HasSearchText));

            return;
        }

        if (!IsSearchCaseSensitive)
            text = text.ToLower();

        // Resets stale marks on every line, not only on lines reachable from earlier results.
        foreach (var viewModel in lines)
        {
            if (viewModel.MatchInfo.HasMatch)
                viewModel.MatchInfo = TranscriptSearchMatchInfo.None;
        }

        var results = new List<TranscriptSearchMatch>();

        for (int i = 0; i < lines.Count; i++)
        {
            var viewModel = lines[i];
            // The last line gets null as its next line, so no match can continue past the end of
            // the transcript.
            var nextLine = i < lines.Count - 1 ? lines[i + 1] : null;

            viewModel.TryFindText(text, IsSearchCaseSensitive, IsSearchWholeWord, nextLine);

            results.AddRange(viewModel.MatchInfo.Matches
                .Where(m => ReferenceEquals(m.Lines[0], viewModel))
                .OrderBy(m => m.Spans[0].Range.Begin));
        }

        SearchResults.SetItems(ReadOnlyArray.AsReadOnlyArray(results));
        RefreshSearchStatus(notify);
    }

    private void RefreshSearchStatus(bool notify)
    {
        // Humanizer's ToQuantity gives, for example, "1 match" for 1 and "3 matches" for 3, with
        // N0 grouping such as "1,200 matches".
        string status = $"Found {"match".ToQuantity(SearchResults.Count, "N0")} for '{SearchText}'.";

        if (notify)
            ViewModelContext.AppMessenger.Notify(status);

        SearchStatus = status;

        OnPropertyChanged(nameof(HasSearchText));
    }

    /// <summary>
    /// Storing the direction makes Find repeat whichever of FindNext or FindPrevious was used last.
    /// </summary>
    public void FindNext()
    {
        IsFindPreviousDefault = false;
        FindInDirection(previous: false);
    }
    public void FindPrevious()
    {
        IsFindPreviousDefault = true;
        FindInDirection(previous: true);
    }
    public void Find() => FindInDirection(IsFindPreviousDefault);

    private void FindInDirection(bool previous)
    {
        var lines = Lines.ReadOnly;
        if (lines.Count == 0 || string.IsNullOrWhiteSpace(SearchText))
            return;

        // The first step after a change of search text runs the search itself, announcing its
        // count.
        if (SearchResults.Count == 0)
            FindAll(notify: true);

        var results = SearchResults.ReadOnly;
        if (results.Count == 0)
            return;

        // IndexOf gives -1 when no match is active.
        var current = ActiveMatch != null ? results.IndexOf(ActiveMatch) : -1;

        int index;

        if (current >= 0)
        {
            index = previous ? current - 1 : current + 1;
        }
        else
        {
            // With no active match, the search starts from the top line, else the selected line,
            // else the first line. An anchor that is no longer in Lines is looked up by its page
            // line.
            var anchorLine = TranscriptTopLine ?? SelectedLine ?? lines[0];

            int anchorIndex = lines.IndexOf(anchorLine);
            if (anchorIndex < 0)
                anchorIndex = TranscriptLineExtensions.FindLineIndex(lines, anchorLine.Item?.PageLine);

            index = previous
                ? LastIndexWhere(results, m => lines.IndexOf(m.Lines[0]) <= anchorIndex)
                : FirstIndexWhere(results, m => lines.IndexOf(m.Lines[0]) >= anchorIndex);
        }

        // An index of -1 comes from stepping back from the first result or from no result passing
        // the anchor test, and selects the last result; stepping past the end selects the first.
        if (index < 0)
            index = results.Count - 1;
        else if (index >= results.Count)
            index = 0;

        var match = results[index];
        ActiveMatch = match;

        TranscriptTopLine = match.Lines[0];

        Navigated?.Invoke(this, EventArgs.Empty);
    }
    private static int FirstIndexWhere<T>(IReadOnlyList<T> items, Func<T, bool> predicate)
    {
        for (int i = 0; i < items.Count; i++)
            if (predicate(items[i]))
                return i;

        return -1;
    }
    private static int LastIndexWhere<T>(IReadOnlyList<T> items, Func<T, bool> predicate)
    {
        for (int i = items.Count - 1; i >= 0; i--)
            if (predicate(items[i]))
                return i;

        return -1;
    }

    /// <summary>
    /// Setting SearchText to an empty string also clears results through its setter when the text
    /// changes.
    /// </summary>
    public void ClearSearch()
    {
        ClearSearchResults();
        SearchText = "";
        ReplaceText = "";
    }

    /// <summary>
    /// ActiveMatch is cleared before SearchResults, because both loops reach lines through matches
    /// that are still listed.
    /// </summary>
    private void ClearSearchResults()
    {
        SearchStatus = "";
        ActiveMatch = null;

        foreach (var viewModel in SearchResults.ReadOnly.SelectMany(m => m.Lines))
            viewModel.MatchInfo = TranscriptSearchMatchInfo.None;

        SearchResults.Clear();

        OnPropertyChanged(nameof(HasSearchText));
    }

    public void Replace() => Replace(notify: true);

    /// <summary>
    /// An empty ReplaceText is allowed and deletes the match; only null stops the replace.
    /// </summary>
    private void Replace(bool notify)
    {
        var match = ActiveMatch;
        var replaceText = ReplaceText;
        var searchText = SearchText;

        if (!IsEditable || match is null || replaceText is null || searchText is null)
            return;

        // A one-span match lies on one line. Later spans on that line move by the length
        // difference: replacing a 3-character span with "tiger" shifts them by 2.
        if (match.Spans.Count == 1)
        {
            var span = match.Spans[0];
            span.Line.Item.Text = span.Line.Item.Text?.Replace(span.Range, replaceText);

            var otherMatches = span.Line.MatchInfo.Matches
                .Where(m => !m.Spans.Contains(span))
                .ToArray();

            ShiftSpansAfterReplace(otherMatches, span.Line, span.Range.End, shift: replaceText.Length - span.Range.Length);

            // Only this line's match list is rebuilt, without the replaced match.
            span.Line.MatchInfo = new TranscriptSearchMatchInfo(otherMatches.ToReadOnly());
        }
        else
        {
            // A two-span match runs from the first line's span onto the second line. Text of the
            // first line from its span's begin on, and of the second line up to and including its
            // span's end, is discarded.
            var firstSpan = match.Spans[0];
            var firstSpanOtherMatches = firstSpan.Line.MatchInfo.Matches
                .Where(m => !m.Spans.Contains(firstSpan))
                .ToArray();

            var secondSpan = match.Spans[1];
            var secondSpanOtherMatches = secondSpan.Line.MatchInfo.Matches
                .Where(m => !m.Spans.Contains(secondSpan))
                .ToArray();

            string firstLineText = firstSpan.Line.Item.Text ?? string.Empty;
            string secondLineText = secondSpan.Line.Item.Text ?? string.Empty;

            var replaceWords = replaceText.Split(' ').ToList();

            string firstText = firstLineText.Substring(0, firstSpan.Range.Begin);
            string secondText = secondLineText.Substring(secondSpan.Range.End + 1, secondLineText.Length - secondSpan.Range.End - 1);

            string middleText = "";

            int firstTextLength = firstText.Length;
            int secondTextLength = secondText.Length;

            firstText += replaceWords.First();
            replaceWords.Remove(replaceWords.First());

            // The remainder lengths are taken before the loop, so every middle word goes to the
            // same place: onto the first line when its kept text is shorter, else to the start of
            // the second line.
            while (replaceWords.Count > 1)
            {
                string newText = " " + replaceWords.First();
                if (firstTextLength < secondTextLength)
                    firstText += newText;
                else
                    middleText += newText;

                replaceWords.Remove(replaceWords.First());
            }

            // The last replacement word, if one remains, opens the second line, just as the first
            // word always ends the first line.
            middleText = middleText + " " + replaceWords.FirstOrDefault();

            firstSpan.Line.Item.Text = firstText.Trim();

            string secondLine = middleText + secondText;

            secondSpan.Line.Item.Text = secondLine.Trim();

            // Shift for spans after the second span: the new prefix length minus the removed
            // characters minus the leading whitespace that Trim drops. With middleText " dog" and
            // a span ending at index 2: 4 - 3 - 1 = 0.
            int lengthLastWord = middleText.Length - (secondSpan.Range.End + 1) - (secondLine.Length - secondLine.TrimStart().Length);

            ShiftSpansAfterReplace(secondSpanOtherMatches, secondSpan.Line, secondSpan.Range.End, shift: lengthLastWord);

            firstSpan.Line.MatchInfo = new TranscriptSearchMatchInfo(firstSpanOtherMatches.ToReadOnly());
            secondSpan.Line.MatchInfo = new TranscriptSearchMatchInfo(secondSpanOtherMatches.ToReadOnly());
        }

        // Clearing ActiveMatch lets its setter drop the active mark from the lines' rebuilt match
        // info.
        ActiveMatch = null;
        SearchResults.Remove(match);
        RefreshSearchStatus(notify);
    }

    /// <summary>
    /// Only spans on the given line that begin after afterIndex move. Spans is reassigned on the
    /// match objects themselves, so every list holding these matches sees the new offsets.
    /// </summary>
    private static void ShiftSpansAfterReplace(IReadOnlyList<TranscriptSearchMatch> matches, ITranscriptLineViewModel line, int afterIndex, int shift)
    {
        if (shift == 0)
            return;

        foreach (var m in matches)
        {
            if (m.Spans.Any(s => ReferenceEquals(s.Line, line) && s.Range.Begin > afterIndex))
                m.Spans = m.Spans.Select(s => !ReferenceEquals(s.Line, line) || s.Range.Begin <= afterIndex ? s : new TranscriptSearchMatchSpan(s.Range + shift, s.Line)).ToReadOnly();
        }
    }

    /// <summary>
    /// Replace leaves no active match, so FindNext anchors on the unchanged top line, which is the
    /// line of the replaced match.
    /// </summary>
    public void ReplaceAndFindNext()
    {
        Replace();
        FindNext();
    }

    /// <summary>
    /// The count is taken before the loop because each Replace removes its match from
    /// SearchResults; notify is false so only one message is sent.
    /// </summary>
    public void ReplaceAll()
    {
        if (!IsEditable)
            return;

        FindAll(notify: false);

        var matches = SearchResults.ReadOnly;
        int count = matches.Count;

        foreach (var match in matches)
        {
            ActiveMatch = match;
            Replace(notify: false);
        }

        // Clearing results also empties the status, so the replace summary is written after it.
        ClearSearchResults();

        string status = $"Replaced {"match".ToQuantity(count, "N0")} for '{SearchText}'.";
        ViewModelContext.AppMessenger.Notify(status);
        SearchStatus = status;
    }

    #region Data bound values

    ITranscriptLineViewModel? _transcriptTopLine;
    
    /// <summary>
    /// TopLine is derived from this line, so both changes are raised; nothing is raised when
    /// SetProperty reports no change.
    /// </summary>
    public ITranscriptLineViewModel? TranscriptTopLine
    {
        get => _transcriptTopLine;
        set
        {
            if (!Notifier.SetProperty(ref _transcriptTopLine, value))
                return;

            OnPropertyChanged(nameof(TopLine));
            OnPropertyChanged(nameof(TranscriptTopLine));
        }
    }
    /// <summary>
    /// Setting a page line that matches no line leaves the top line unchanged.
    /// </summary>
    public PageLine? TopLine
    {
        get => TranscriptTopLine?.Item?.PageLine;
        set
        {
            int index = Lines.ReadOnly.FindLineIndex(value);

            if (index >= 0)
                TranscriptTopLine = Lines[index];
        }
    }
    
    ITranscriptLineViewModel? _selectedLine;

    public ITranscriptLineViewModel? SelectedLine
    {
        get => _selectedLine;
        set
        {
            Notifier.SetProperty(ref _selectedLine, value);
        }
    }

    int? _selectedPageNumber;

    public int? SelectedPageNumber
    {
        get => _selectedPageNumber;
        set
        {
            Notifier.SetProperty(ref _selectedPageNumber, value);
        }
    }

    string? _searchText;

    /// <summary>
    /// Any change discards results and marks, so results never belong to an older search text;
    /// searching again waits for a find call.
    /// </summary>
    public string? SearchText
    {
        get => _searchText;
        set
        {
            if (!Notifier.SetProperty(ref _searchText, value))
                return;

            ClearSearchResults();

            OnPropertyChanged(nameof(HasSearchText));
            OnPropertyChanged(nameof(SearchText));
        }
    }

    string? _searchStatus;

    public string? SearchStatus
    {
        get => _searchStatus;
        private set
        {
            Notifier.SetProperty(ref _searchStatus, value);
        }
    }

    /// <summary>
    /// Whitespace-only text counts here, although FindAll treats it as blank.
    /// </summary>
    public bool HasSearchText => SearchResults.Count > 0 || !string.IsNullOrEmpty(SearchText);

    bool _isSearchCaseSensitive;

    /// <summary>
    /// Toggling reruns the search with notification while there is search text or a result.
    /// </summary>
    public bool IsSearchCaseSensitive
    {
        get => _isSearchCaseSensitive;
        set
        {
            if (!Notifier.SetProperty(ref _isSearchCaseSensitive, value))
                return;

            if (HasSearchText)
                FindAll();

            OnPropertyChanged(nameof(IsSearchCaseSensitive));
        }
    }

    bool _isSearchWholeWord;

    public bool IsSearchWholeWord
    {
        get => _isSearchWholeWord;
        set
        {
            if (!Notifier.SetProperty(ref _isSearchWholeWord, value))
                return;

            if (HasSearchText)
                FindAll();

            OnPropertyChanged(nameof(IsSearchWholeWord));
        }
    }

    TranscriptSearchMatch? _activeMatch;

    /// <summary>
    /// The old match is captured before SetProperty overwrites the field, so its lines can lose
    /// their active mark before the new match's lines gain theirs.
    /// </summary>
    public TranscriptSearchMatch? ActiveMatch
    {
        get => _activeMatch;
        private set
        {
            var oldMatch = _activeMatch;

            if (!Notifier.SetProperty(ref _activeMatch, value))
                return;

            if (oldMatch is not null)
            {
                foreach (var viewModel in oldMatch.Lines)
                    viewModel.MatchInfo = viewModel.MatchInfo.WithNoActiveMatch();
            }

            if (value is not null)
            {
                foreach (var viewModel in value.Lines)
                    viewModel.MatchInfo = viewModel.MatchInfo.WithActiveMatch(value);
            }

            OnPropertyChanged(nameof(HasActiveMatch));
            OnPropertyChanged(nameof(ActiveMatch));
        }
    }
    public bool HasActiveMatch => ActiveMatch != null;

    /// <summary>
    /// The find direction is read from and written to app settings rather than kept in a field.
    /// </summary>
    private TranscriptToolbarSettings FindDirectionSettings => AppSettings.Designations.TranscriptToolbarSettings;

    public bool IsFindPreviousDefault
    {
        get => FindDirectionSettings.IsFindPreviousDefault;
        set
        {
            if (FindDirectionSettings.IsFindPreviousDefault == value)
                return;

            FindDirectionSettings.IsFindPreviousDefault = value;

            OnPropertyChanged(nameof(IsFindPreviousDefault));
            OnPropertyChanged(nameof(FindDefaultLabel));
        }
    }

    public string FindDefaultLabel => IsFindPreviousDefault ? "Find Previous" : "Find Next";

    bool _isEditable;

    /// <summary>
    /// Replace and ReplaceAll do nothing unless this is true.
    /// </summary>
    public bool IsEditable
    {
        get => _isEditable;
        set => Notifier.SetProperty(ref _isEditable, value);
    }

    bool _isReplaceActive;

    public bool IsReplaceActive
    {
        get => _isReplaceActive;
        set => Notifier.SetProperty(ref _isReplaceActive, value);
    }

    string? _replaceText;

    public string? ReplaceText
    {
        get => _replaceText;
        set
        {
            if (!Notifier.SetProperty(ref _replaceText, value))
                return;

            OnPropertyChanged(nameof(HasReplaceText));
            OnPropertyChanged(nameof(ReplaceText));
        }
    }

    public bool HasReplaceText => !string.IsNullOrEmpty(ReplaceText);

    #endregion

    #endregion
}
