/*
 * Backs a dialog that edits the text of a deposition transcript, or of one designation taken from
 * it, and renumbers its lines and pages. When the view appears, LoadLines turns transcript or
 * designation lines into line models on Transcript.Lines; for a designation it also keeps the
 * unedited lines as the baseline. Each of the four shift commands reads the deposition's lines per
 * page and asks for an amount and any confirmation before touching Lines. It then rewrites page
 * and line numbers through helpers that keep a per-page count map in step, and ends with
 * TrimAndPadPages and CheckShiftability. A cancelled prompt throws OperationCanceledException out
 * of the command. Saving compares each line's text with the baseline at the same index and stores
 * the differences on the designation.
 */
using Humanizer;
using OblaRo.Collections;
using OblaRo.Data;
using OblaRo.Models;
using OblaRo.Services;
using OblaRo.Transcripts;

namespace OblaRo.ViewModels.Designations;

[ServiceRegistration(CreationPolicy.PerDependency, new[] { typeof(IEditTranscriptTextViewModel) })]
public class EditTranscriptTextViewModel : CaseScopedDialogViewModel, IEditTranscriptTextViewModel
{
    // Set by LoadLines when the loaded designation text differs from its edit-free lines, and
    // cleared by a revert.
    private bool _isTextEdited;
    private Designation? _designation;
    private Deposition? _deposition;
    private ITranscriptLineViewModel? _selectedTranscriptLine;
    private bool _canShiftLineNumbersForward;
    private bool _canShiftLineNumbersBackward;
    private bool _canShiftPageNumbersForward;
    private bool _canShiftPageNumbersBackward;
    private bool _canRenumberPages;
    private readonly Func<INumericPromptDialogViewModel> _numericPromptModelFactory;
    // Baseline for the save diff: the designation lines loaded without edits, compared index by
    // index in OnYesResult. The full-transcript path of LoadLines never assigns it.
    private IReadOnlyArray<TranscriptLine> OriginalLines { get; set; } = ReadOnlyArray<TranscriptLine>.Empty;

    public EditTranscriptTextViewModel(ICaseContext caseContext, ITranscriptToolkit transcriptToolkit,
        IViewModelContext viewModelContext, ITranscriptViewModel transcript,
        Func<INumericPromptDialogViewModel> numericPromptModelFactory) : base(caseContext, viewModelContext)
    {
        TranscriptToolkit = transcriptToolkit;
        DisplayName = "Edit Transcript Text";
        YesOkCaption = "Save Changes";
        _numericPromptModelFactory = numericPromptModelFactory;
        Transcript = transcript;
        // Editing is enabled on the transcript view model up front, before any lines are loaded
        // into it.
        Transcript.IsEditable = true;
    }

    public void RevertText()
    {
        // Reloads the designation lines without their stored edits and clears IsTextEdited. With
        // no designation and lines already shown, LoadLines only refreshes the shift flags, so
        // nothing is reverted.
        LoadLines(true);
    }

    #region Shift Line Numbers Forward/Backward
    // Moves text to earlier line numbers by N. Leading blank lines on the first page are used up
    // first. The remainder either pulls lines from the second page onto page 1, or, when the first
    // page is above 1, opens a new page before it. Both prompts run before Lines is changed, so a
    // cancel leaves the transcript as it was.
    public async Task ShiftLineNumbersBackward()
    {
        // Requires Deposition and a non-empty Lines; CheckShiftability reports false for every
        // shift when Lines is empty.
        var linesPerPage = Deposition!.Transcript.LinesPerPage;
        var lines = Lines;
        int firstPageNumber = lines[0].Item.Page;
        int blankLines = CountStartingBlankLines(lines);
        Dictionary<int, int> lineCounts = GetLineCountsByPage(lines);
        int firstPageLineCount = lineCounts[firstPageNumber];
        // Limit when page 1 is first: the total line count capped at 99, minus the first page's
        // non-blank lines. Example: 200 lines, with 25 on page 1 of which 5 are blank, gives 99 -
        // 20 = 79.
        int maxLineShiftBackward = (Math.Min(99, lines.Count) -
                                    (firstPageLineCount - blankLines));
        // Above page 1, a new preceding page can absorb the shift, so the limit is one short of a
        // full page.
        int maxShiftBackward = (firstPageNumber > 1) ? linesPerPage - 1 : maxLineShiftBackward;
        int shiftLinesBackwardBy = await ShowPageLineShiftPrompt("line", "backward", maxShiftBackward);

        // Blank lines are used up first. Example: a shift of 5 with 2 leading blanks removes 2 and
        // leaves 3 lines to move.
        int removeStartingBlankLineCount = Math.Min(shiftLinesBackwardBy, blankLines);
        int moveLineCount = shiftLinesBackwardBy - removeStartingBlankLineCount;
        // Only page 1 needs confirmation, because there is no earlier page and lines must be
        // pulled up from page 2.
        bool isMovingLinesRequired = firstPageNumber == 1 && moveLineCount > 0;
        if (isMovingLinesRequired)
        {
            await ShowMoveToFirstPagePrompt("line", shiftLinesBackwardBy, moveLineCount);
        }

        // Called even when nothing is removed; with a count of zero it returns at once.
        PurgeStartingBlankLines(lines, removeStartingBlankLineCount, linesPerPage, lineCounts);
        if (isMovingLinesRequired)
        {
            // move lines from second to first page (by setting line number)
            lineCounts[firstPageNumber] += moveLineCount;
            // With page 1 allowed moveLineCount extra lines, renumbering from 1:1 pulls that many
            // lines off page 2. Example: 25 lines per page, 2 blanks purged and 3 moved leaves
            // page 1 with 28 lines.
            ReassignPageLines(lines, 0, new PageLine(firstPageNumber, 1), linesPerPage, lineCounts);
        }
        else if (moveLineCount > 0)
        {
            Guard.IsBetween(2, int.MaxValue, firstPageNumber);
            var secondPageNumber = firstPageNumber - 1;
            // The new page before the first is filled with blank padding plus the first
            // moveLineCount content lines. The padding count is at least 1, because the prompt
            // caps the shift at linesPerPage - 1.
            int firstPageLinesToKeep = linesPerPage - moveLineCount;
            InsertStartingBlankLines(lines, firstPageLinesToKeep, lineCounts, linesPerPage);
            // Inserting blanks raised the first page's count, so it is reset to keep that page's
            // size, and the new page takes a full linesPerPage. Example: first page 5, 25 per
            // page, shift 3: 22 blanks plus 3 content lines form page 4, and content that began at
            // 5:1 now starts at 4:23.
            lineCounts[firstPageNumber] = firstPageLineCount;
            lineCounts.Add(secondPageNumber, linesPerPage);
            ReassignPageLines(lines, 0, new PageLine(secondPageNumber, 1), linesPerPage, lineCounts);
        }

        TrimAndPadPages(lines, lineCounts, linesPerPage); // removes leading, inserts/removes trailing

        // Flags are recomputed from the new first page, the page span and the first line's text.
        CheckShiftability();
    }

    // Moves text to later line numbers by inserting N blank lines at the start. If the first page
    // is overfull, the user can first push its surplus onto page 2, which reduces the shift still
    // needed.
    public async Task ShiftLineNumbersForward()
    {
        var linesPerPage = Deposition!.Transcript.LinesPerPage;
        var lines = Lines;
        int firstPageNumber = lines[0].Item.Page;

        Dictionary<int, int> lineCounts = GetLineCountsByPage(lines);
        int firstPageLineCount = lineCounts[firstPageNumber];
        // Positive only when the first page holds more than linesPerPage lines, as after a
        // backward line shift that enlarged page 1.
        int firstPageExtraLineCount = firstPageLineCount - linesPerPage;

        int maxShiftForward = linesPerPage - 1;
        int shiftLinesForwardBy = await ShowPageLineShiftPrompt("line", "forward", maxShiftForward);

        if (firstPageExtraLineCount > 0)
        {
            int moveLineCount = Math.Min(firstPageExtraLineCount, shiftLinesForwardBy);
            // Yes moves min(extra, shift) lines off the first page and shrinks the remaining
            // shift; any other non-cancel result shifts everything. Example: 28 lines, 25 per
            // page, shift 5: 3 lines move and the shift becomes 2.
            if (await ShowMoveToSecondPagePrompt(firstPageExtraLineCount, moveLineCount) == DialogResult.Yes)
            {
                lineCounts[firstPageNumber] -= moveLineCount;
                shiftLinesForwardBy -= moveLineCount;
            }
        }

        // Move the first page lines forward without copying them, because
        // they will become the transcript reference for the rest of the pages.
        List<ITranscriptLineViewModel> firstPageExistingLines = lines.Take(lineCounts[firstPageNumber]).ToList();
        // InsertStartingBlankLines clones from the first line in this pre-shifted numbering;
        // ReassignPageLines then renumbers every line anyway.
        foreach (ITranscriptLineViewModel firstPageExistingLine in firstPageExistingLines)
        {
            firstPageExistingLine.SetPageLine(new PageLine(firstPageNumber,
                firstPageExistingLine.Item.Line + shiftLinesForwardBy));
        }

        InsertStartingBlankLines(lines, shiftLinesForwardBy, lineCounts, linesPerPage);
        lineCounts[firstPageNumber] = firstPageExistingLines.Count; // update to force any new pages to be recreated
        // With the first page held at its old size, the inserted blanks push the last N of its
        // lines onto the following pages, and pages missing from lineCounts fill to linesPerPage.
        // Example: 25 per page, shift 3: page 1 holds 3 blanks and 22 text lines, and its last 3
        // text lines start page 2.
        ReassignPageLines(lines, 0, new PageLine(firstPageNumber, 1), linesPerPage, lineCounts);
        TrimAndPadPages(lines, lineCounts, linesPerPage); // removes leading, inserts/removes trailing
        CheckShiftability();
    }
    #endregion

    #region Shift Page Numbers Backward/Forward
    // Lowers page numbers by N from three sources: dropping whole blank pages at the start,
    // merging following pages into the first page, and renumbering down toward page 1. Only
    // merging asks for confirmation.
    public async Task ShiftPageNumbersBackward()
    {
        var linesPerPage = Deposition!.Transcript.LinesPerPage;
        var lines = Lines;
        ITranscriptLineViewModel firstLine = lines[0];
        ITranscriptLineViewModel lastLine = lines[lines.Count - 1];
        Dictionary<int, int> lineCounts = GetLineCountsByPage(lines);

        int firstPageNumber = firstLine.Item.PageLine.Page;
        int lastPageNumber = lastLine.Item.PageLine.Page;

        var firstPageNumberOffsetFromOne = firstPageNumber - 1;
        int firstPageLineCount = lineCounts[firstPageNumber];
        int maxLineShiftBackward = (Math.Min(99, lines.Count) - firstPageLineCount);
        // Merging is bounded by the lines after the first page, with the total capped at 99,
        // counted in whole pages. Example: 250 lines, 25 per page, first page 3: (99 - 25) / 25 =
        // 2.
        int maxPageShiftBackward = maxLineShiftBackward / linesPerPage;
        int maxRemoveFirstBlankPageCount = CountStartingBlankLines(lines) / linesPerPage;
        // The prompt ceiling adds the renumbering room (first page minus 1) and the blank pages,
        // so the example allows 2 + 2 + 0 = 4.
        int maxPageShiftBackwardWithoutMovingPages =
            maxPageShiftBackward + firstPageNumberOffsetFromOne + maxRemoveFirstBlankPageCount;

        int shiftPagesBackwardBy =
            await ShowPageLineShiftPrompt("page", "backward", maxPageShiftBackwardWithoutMovingPages);

        // move pages up to substitute for the first page
        int expectedShiftBackward = shiftPagesBackwardBy;
        // Renumbering can lower the first page at most to page 1.
        int shiftFirstPageBackwardBy = Math.Min(firstPageNumberOffsetFromOne, expectedShiftBackward);

        // Whatever renumbering and blank-page removal cannot cover must be merged. Example: a
        // shift of 3 from page 3 with no blank pages merges 1 page.
        int movePageCount = expectedShiftBackward
                            - firstPageNumberOffsetFromOne
                            - maxRemoveFirstBlankPageCount;
        if (movePageCount > 0)
        {
            // Merging starts after any blank pages that will be removed.
            int fromPage = firstPageNumber + maxRemoveFirstBlankPageCount + 1;
            int movingToPageNumber = fromPage + movePageCount - 1;
            var linesMovingToNewPageTotal = 0;
            // Only the local count map changes here, so cancelling the prompt that follows leaves
            // Lines untouched. Pages in the merge range add their counts to the first page. Each
            // page from fromPage on then takes the count of the page movePageCount above it, and
            // the tail pages get 0.
            for (int pageNumber = fromPage; pageNumber <= lastPageNumber; pageNumber++)
            {
                if (pageNumber <= movingToPageNumber)
                {
                    int count = lineCounts[pageNumber];
                    linesMovingToNewPageTotal += count;
                    lineCounts[firstPageNumber] += count;
                }

                lineCounts[pageNumber] = (pageNumber + movePageCount <= lastPageNumber)
                    ? lineCounts[pageNumber + movePageCount]
                    : 0;
            }

            // In the example, page 4's 25 lines join page 3, which becomes 50 lines long.
            await ShowMoveToFirstPagePrompt("page", shiftPagesBackwardBy, linesMovingToNewPageTotal);
        }

        if (maxRemoveFirstBlankPageCount > 0 || movePageCount > 0)
        {
            if (maxRemoveFirstBlankPageCount > 0)
            {
                // Counts slide down by the number of removed pages, and the freed tail pages get
                // 0.
                lines.RemoveRange(0, linesPerPage * maxRemoveFirstBlankPageCount);
                for (int pageNumber = firstPageNumber; pageNumber <= lastPageNumber; pageNumber++)
                {
                    if (pageNumber > lastPageNumber - maxRemoveFirstBlankPageCount)
                    {
                        lineCounts[pageNumber] = 0;
                    }
                    else
                    {
                        lineCounts[pageNumber] = lineCounts[pageNumber + maxRemoveFirstBlankPageCount];
                    }
                }
            }

            var beginValue = new PageLine(firstPageNumber, 1);
            ReassignPageLines(lines, 0, beginValue, linesPerPage, lineCounts);
        }

        if (shiftFirstPageBackwardBy > 0)
        {
            // Renumbering comes last. In the example pages drop by 2, so text from page 5 lands on
            // page 2: a total shift of 3.
            SimpleShiftPages(lines, 0, -shiftFirstPageBackwardBy, lineCounts); // shift backward: negative
        }

        TrimAndPadPages(lines, lineCounts, linesPerPage); // removes leading, inserts/removes trailing
        CheckShiftability();
    }

    // Raises page numbers by N. If the first page holds at least one full page of surplus lines,
    // the user can turn that surplus into new pages right after it. Whatever is left of the shift
    // is applied by renumbering every page.
    public async Task ShiftPageNumbersForward()
    {
        var linesPerPage = Deposition!.Transcript.LinesPerPage;
        var lines = Lines;
        int firstPageNumber = lines[0].Item.Page;

        Dictionary<int, int> lineCounts = GetLineCountsByPage(lines);
        int firstPageLineCount = lineCounts[firstPageNumber];

        int firstPageExtraLineCount = firstPageLineCount - linesPerPage;
        // Example: 60 lines on a 25-line first page gives 35 extra lines and 1 extra page; 30
        // lines gives 0 extra pages, so no prompt is shown.
        int extraPageCount = firstPageExtraLineCount / linesPerPage;
        // The ceiling is fixed at one million, because renumbering needs no spare lines.
        int maxShiftForward = 1_000_000;
        int shiftPagesForwardBy = await ShowPageLineShiftPrompt("page", "forward", maxShiftForward);
        if (extraPageCount > 0)
        {
            int movePageCount = Math.Min(extraPageCount, shiftPagesForwardBy);
            if (await ShowMoveToNewPagesPrompt(firstPageExtraLineCount, movePageCount) == DialogResult.Yes)
            {
                // Requires a page numbered exactly one above the first; otherwise an exception is
                // thrown after the user chose Yes.
                ITranscriptLineViewModel? secondPageLine = lines.FirstOrDefault(l => l.Item.Page == firstPageNumber + 1);
                int secondPageFirstLineIndex = secondPageLine != null ? lines.IndexOf(secondPageLine) : -1;

                if (secondPageFirstLineIndex == -1)
                {
                    throw new Exception("Unable to locate second transcript page.");
                }

                // Later pages move up first to make room for the new page numbers.
                SimpleShiftPages(lines, secondPageFirstLineIndex, movePageCount, lineCounts);

                // Collects the first page's lines, whose numbers SimpleShiftPages left unchanged
                // because it started at the second page.
                var firstPageExistingLines = lines.TakeWhile(l => l.Item.Page == firstPageNumber).ToList();

                // Move existing lines from last page of first page to a new last page
                for (int forwardPageNumber = firstPageNumber + movePageCount;
                     forwardPageNumber > firstPageNumber;
                     forwardPageNumber--)
                {
                    IEnumerable<ITranscriptLineViewModel> movedLines = firstPageExistingLines.TakeLast(linesPerPage);
                    int lineNumber = 1;
                    foreach (ITranscriptLineViewModel movedLine in movedLines)
                    {
                        IItemViewModelBase<TranscriptLine> line = movedLine;
                        line.Item.Page = forwardPageNumber;
                        line.Item.Line = lineNumber++;
                    }

                    firstPageExistingLines.RemoveRange(firstPageExistingLines.Count - linesPerPage, linesPerPage);
                }

                // Continuing the example with a requested shift of 2, one page is left for
                // renumbering, so page 1 becomes 2, the new page becomes 3 and the old page 2
                // becomes 4.
                shiftPagesForwardBy -= movePageCount;
            }
        }

        if (shiftPagesForwardBy > 0)
        {
            SimpleShiftPages(lines, 0, shiftPagesForwardBy, lineCounts);
        }

        TrimAndPadPages(lines, lineCounts, linesPerPage); // removes leading, inserts/removes trailing
        CheckShiftability();
    }

    // Renumbers pages consecutively from a chosen first page, keeping each line number. Each
    // change of the original page number advances the counter by one, so gaps close: pages 3, 4, 6
    // with a new start of 10 become 10, 11, 12.
    public async Task RenumberPages()
    {
        var lines = Lines;
        if (lines.Count == 0)
        {
            return;
        }

        int currentFirstPage = lines[0].Item.Page;

        int newFirstPage = await ShowRenumberPagesPrompt(currentFirstPage);
        if (newFirstPage == currentFirstPage)
        {
            return;
        }

        int nextPageNumber = newFirstPage;
        int lastLogicalPage = currentFirstPage;
        foreach (ITranscriptLineViewModel line in lines)
        {
            TranscriptLine lineData = line.Item;
            // lineData.Page is read before SetPageLine runs, so the comparison sees the original
            // page number.
            if (lineData.Page != lastLogicalPage)
            {
                lastLogicalPage = lineData.Page;
                nextPageNumber++;
            }

            line.SetPageLine(new PageLine(nextPageNumber, lineData.Line));
        }

        CheckShiftability();
    }
    #endregion

    #region Prompts
    // Prompts to move first or second page to the end of line numbers to complete a shift
    private async Task ShowMoveToFirstPagePrompt(string shiftPageOrLine, int shiftTotalAmount, int moveToFirstPage)
    {
        // Confirmation only: any result but Yes throws OperationCanceledException, which
        // propagates out of the shift command before any line changes.
        string shiftPageOrLineQuantity = shiftPageOrLine.ToQuantity(shiftTotalAmount);
        string lines = "line".ToQuantity(moveToFirstPage);
        IMessageBoxViewModel dialog = NavigationService.CreateMessageDialog();
        dialog.Message = ($"To shift line numbers back by {shiftTotalAmount} {shiftPageOrLineQuantity}," +
                          $" {moveToFirstPage} {lines} from the second page must be moved to the end of the first page.") +
                         Str.Nl2 + "Do you want to continue?";
        dialog.DisplayName = "Shift " + shiftPageOrLine.Titleize() + " Numbers Backward";
        dialog.Icon = MessageBoxIcon.Warning;
        dialog.IsYesOptionVisible = true;
        dialog.YesOkCaption = "Yes, Shift " + shiftPageOrLine.Titleize() + 's';
        dialog.IsNoOptionVisible = true;
        dialog.NoCaption = "No, Cancel";
        var yesNoResult = await dialog.ShowDialog();
        if (yesNoResult != DialogResult.Yes)
        {
            throw new OperationCanceledException();
        }
    }

    private async Task<int> ShowPageLineShiftPrompt(string pageOrLine, string forwardOrBackward, int max)
    {
        // The factory supplies the prompt; the value is bounded from 1 to max and cast to int on
        // return.
        INumericPromptDialogViewModel numericPrompt = _numericPromptModelFactory();
        numericPrompt.NumericValue = 1;
        numericPrompt.DisplayName = "Shift " + pageOrLine.Titleize() + " Numbers " + forwardOrBackward.Titleize();
        numericPrompt.Prompt = $"Please enter the number of {pageOrLine.ToLower()}s" +
                               $" to shift {forwardOrBackward.ToLower()}:";
        numericPrompt.Minimum = 1;
        numericPrompt.Maximum = max;
        var yesNoResult = await numericPrompt.ShowDialog();
        // Any result other than Yes cancels the whole shift.
        if (yesNoResult != DialogResult.Yes)
        {
            throw new OperationCanceledException();
        }

        return (int)numericPrompt.NumericValue;
    }

    private async Task<DialogResult> ShowMoveToSecondPagePrompt(int firstPageExtraLineCount, int moveLineCount)
    {
        string firstPageExtraLinesQuantity = "line".ToQuantity(firstPageExtraLineCount);
        string moveLineCountString = "line".ToQuantity(moveLineCount);
        IMessageBoxViewModel dialog = NavigationService.CreateMessageDialog();
        dialog.Message =
            $"The first page of the transcript has {firstPageExtraLineCount} extra {firstPageExtraLinesQuantity}." +
            Str.Nl2 +
            $"Do you want to shift the line numbers by first moving {moveLineCount} extra" +
            " " + moveLineCountString + " to the second page, or do you want to shift all lines from the start" +
            " of the transcript?";
        dialog.DisplayName = "Shift Line Numbers Forward";
        dialog.Icon = MessageBoxIcon.Warning;
        dialog.YesOkCaption = "Move " + moveLineCountString.Titleize() +
            " to Second Page, then Shift";
        dialog.IsYesOptionVisible = true;
        dialog.NoCaption = "Shift All Lines from Start";
        dialog.IsNoOptionVisible = true;
        dialog.CancelCaption = "Cancel";
        dialog.IsCancelOptionVisible = true;
        // Three-way: only Cancel throws. Yes and No go back to the caller, where every result
        // other than Yes means shifting from the start.
        DialogResult dialogResult = await dialog.ShowDialog();
        if (dialogResult == DialogResult.Cancel)
        {
            throw new OperationCanceledException();
        }

        return dialogResult;
    }

    private async Task<DialogResult> ShowMoveToNewPagesPrompt(int firstPageExtraLineCount, int movePageCount)
    {
        string firstPageExtraLinesQuantity = "line".ToQuantity(firstPageExtraLineCount) ?? "";
        string movePageCountQuantity = "page".ToQuantity(movePageCount) ?? "";
        IMessageBoxViewModel dialog = NavigationService.CreateMessageDialog();
        dialog.Message = $"The first page of the transcript has {firstPageExtraLineCount} extra {firstPageExtraLinesQuantity}," +
                         $" which can be used to shift page numbers by inserting {movePageCount} additional {movePageCountQuantity}." +
                         Str.Nl2 +
                         $"Do you want to shift the page numbers by first inserting {movePageCount} new" +
                         $" {movePageCountQuantity} after the first page then moving the extra {firstPageExtraLinesQuantity} to the new" +
                         " " + movePageCountQuantity +
                         ", or do you want to shift all pages from the start of the transcript?";
        dialog.DisplayName = "Shift Page Numbers Forward";
        dialog.Icon = MessageBoxIcon.Warning;
        // The Yes caption titleizes both quantity strings, for example "Move 35 Lines to New 1
        // Page, then Shift".
        dialog.YesOkCaption =
            $"Move {Humanizer.InflectorExtensions.Titleize(firstPageExtraLinesQuantity)} to New {Humanizer.InflectorExtensions.Titleize(movePageCountQuantity)}, then Shift";
        dialog.IsYesOptionVisible = true;
        dialog.NoCaption = "Shift All Pages from Start";
        dialog.IsNoOptionVisible = true;
        dialog.CancelCaption = "Cancel";
        dialog.IsCancelOptionVisible = true;
        // As with the second-page prompt, only Cancel throws.
        DialogResult dialogResult = await dialog.ShowDialog();
        if (dialogResult == DialogResult.Cancel)
        {
            throw new OperationCanceledException();
        }

        return dialogResult;
    }

    private async Task<int> ShowRenumberPagesPrompt(int currentFirstPage)
    {
        INumericPromptDialogViewModel numericPrompt = _numericPromptModelFactory();
        // Prefilled with the current first page; RenumberPages treats an unchanged value as a
        // no-op.
        numericPrompt.NumericValue = currentFirstPage;
        numericPrompt.DisplayName = "Renumber Pages Starting With";
        numericPrompt.Prompt = "Please enter the new starting page number:";
        numericPrompt.Minimum = 1;
        numericPrompt.Maximum = 1_000_000;
        var dialogResult = await numericPrompt.ShowDialog();
        if (dialogResult != DialogResult.Yes)
        {
            throw new OperationCanceledException();
        }

        return (int)numericPrompt.NumericValue;
    }
    #endregion

    #region Helper Methods
    // Adds offset to every page number from beginIndex on and leaves line numbers as they are. It
    // then rebuilds the caller's count map in place, so the map is keyed by the new page numbers.
    // A negative offset shifts backward.
    private static void SimpleShiftPages(IList<ITranscriptLineViewModel> lines,
        int beginIndex, int offset,
        Dictionary<int, int> lineCountsByPage)
    {
        foreach (var line in lines.Skip(beginIndex))
        {
            var pageNumber = line.Item.Page;
            var lineNumber = line.Item.Line;
            line.SetPageLine(new PageLine(pageNumber + offset, lineNumber));
        }

        GetLineCountsByPage(lines, lineCountsByPage);
    }

    // Numbers lines in sequence from beginValue and wraps to the next page once a page has held
    // its count from lineCountsByPage, or linesPerPage for pages not in the map. Example: map {5:
    // 3} from 5:1 gives 5:1, 5:2, 5:3, then 6:1 onward fills to linesPerPage. The check follows
    // the assignment, so a page whose count is 0 still receives one line. Counts are rebuilt at
    // the end.
    private static void ReassignPageLines(IList<ITranscriptLineViewModel> lines, int beginIndex, PageLine beginValue,
        int linesPerPage, Dictionary<int, int> lineCountsByPage)
    {
        var pageNumber = beginValue.Page;
        var lineNumber = beginValue.Line;
        foreach (var line in lines.Skip(beginIndex))
        {
            line.SetPageLine(new PageLine(pageNumber, lineNumber));
            lineNumber++;
            var num = line.Item.Page;
            if (!lineCountsByPage.TryGetValue(num, out var maxLines))
            {
                maxLines = linesPerPage;
            }

            if (lineNumber > maxLines)
            {
                lineNumber = 1;
                pageNumber++;
            }
        }

        GetLineCountsByPage(lines, lineCountsByPage);
    }

    // Maps each page number to its number of lines; pages with no lines have no entry.
    private static Dictionary<int, int> GetLineCountsByPage(IList<ITranscriptLineViewModel> lines) =>
        lines.GroupBy(l => l.Item.PageLine.Page)
            .ToDictionary(l => l.Key, l => l.Count());

    // Refills the given dictionary rather than returning a new one, so callers holding it see the
    // recounted values.
    private static void GetLineCountsByPage(IList<ITranscriptLineViewModel> lines, Dictionary<int, int> counts)
    {
        counts.Clear();
        foreach (KeyValuePair<int, int> kvp in GetLineCountsByPage(lines))
        {
            counts.Add(kvp.Key, kvp.Value);
        }
    }

    /// <summary>
    /// Gets the leading blank line count for the first page of <paramref name="lines"/>.
    /// </summary>
    /// <param name="lines">The lines to evaluate.</param>
    /// <returns>Gets the leading blank line count for the first page of <paramref name="lines"/>.</returns>
    private static int CountStartingBlankLines(ObservableList<ITranscriptLineViewModel> lines)
    {
        // lines[0] is read, so the list must not be empty; counting stops at the first line with
        // text or at the page break.
        var firstPage = lines[0].Item.PageLine.Page;
        return lines.TakeWhile(l => l.Item.PageLine.Page == firstPage && string.IsNullOrWhiteSpace(l.Item.Text)).Count();
    }

    /// <summary>
    /// Remove unused vertical space at the beginning of the first page by removing blank starting lines.
    /// </summary>
    /// <param name="lines">The complete collection of transcript lines.</param>
    /// <param name="blankLinesToRemove">The number of blank starting lines to remove.</param>
    /// <param name="linesPerPage">The number of lines per transcript page.</param>
    private static void PurgeStartingBlankLines(ObservableList<ITranscriptLineViewModel> lines, int blankLinesToRemove,
        int linesPerPage, Dictionary<int, int> lineCountsByPage)
    {
        if (blankLinesToRemove == 0)
        {
            return;
        }

        int leadingBlankLines = CountStartingBlankLines(lines);
        // Asking to remove more blank lines than lead the first page raises
        // ArgumentOutOfRangeException.
        if (blankLinesToRemove > leadingBlankLines)
        {
            ArgumentOutOfRangeException.ThrowIfGreaterThan(blankLinesToRemove, leadingBlankLines);
        }

        for (var i = 0; i < blankLinesToRemove; i++)
        {
            if (!string.IsNullOrWhiteSpace(lines[0].Item.Text))
            {
                // Should not be needed, but if the first page line is used, stop checking
                break;
            }

            // Removes the current head each time, so each pass looks at the next leading line.
            lines.Remove(lines[0]);
        }

        // Ensure lines begin with line 1 of the first page
        int firstPageNumber = lines[0].Item.Page;
        var first = new PageLine(firstPageNumber, 1);
        // The counts still hold their sizes from before the removal, so each page keeps its size
        // and content slides up from later pages to fill the gap.
        ReassignPageLines(lines, 0, first, linesPerPage, lineCountsByPage);
    }

    private static List<ITranscriptLineViewModel> GetFirstPageLines(ObservableList<ITranscriptLineViewModel> lines, out int firstPageNumber)
    {
        firstPageNumber = lines[0].Item.Page;
        // The out parameter is copied to a local because C# lambdas cannot capture out parameters.
        var first = firstPageNumber;
        return lines.TakeWhile(l => l.Item.Page == first).ToList();
    }

    private static List<ITranscriptLineViewModel> GetLastPageLines(IReadOnlyList<ITranscriptLineViewModel> lines, out int lastPageNumber)
    {
        lastPageNumber = lines[lines.Count - 1].Item.Page;
        // Copied to a local for the same reason: the lambda below cannot capture the out
        // parameter.
        var last = lastPageNumber;
        // Enumerable.Reverse is applied twice so the last page's lines come back in their original
        // order.
        return lines.Reverse().TakeWhile(l => l.Item.Page == last).Reverse().ToList();
    }

    // Runs after every shift. Wholly blank pages are stripped from the front and back, with their
    // counts set to 0, and then the last page is padded with blank lines up to
    // transcriptLinesPerPage. A last page already at or above that size is left as it is.
    private static void TrimAndPadPages(ObservableList<ITranscriptLineViewModel> lines,
        Dictionary<int, int> lineCountsByPage,
        int transcriptLinesPerPage)
    {
        #region Remove pages that contain no text
        if (lines.Count == 0)
        {
            return;
        }

        #region Remove blank/unused lines of first/last pages

        // Repeats because removing one blank first page can expose another.
        bool hasBlankFirstPage;
        do
        {
            List<ITranscriptLineViewModel>? firstPageLines = GetFirstPageLines(lines, out int firstPage);
            hasBlankFirstPage = firstPageLines.All(l => string.IsNullOrWhiteSpace(l.Item.Text));
            if (hasBlankFirstPage)
            {
                lines.RemoveRange(0, firstPageLines.Count);
                lineCountsByPage[firstPage] = 0;
            }
        } while (hasBlankFirstPage);

        bool isBlankLastPage;
        // Repeats for the same reason at the end of the list.
        do
        {
            var lastPageLines = GetLastPageLines(lines, out var lastPage);
            isBlankLastPage = lastPageLines.All(l => string.IsNullOrWhiteSpace(l.Item.Text));
            if (isBlankLastPage)
            {
                // The single-argument RemoveRange is given the index where the last page begins.
                lines.RemoveRange(lines.Count - lastPageLines.Count);
                lineCountsByPage[lastPage] = 0;
            }
        } while (isBlankLastPage);

        #endregion
        #endregion

        #region Pad last page of transcript with blank lines
        var remainingLastPageLines = GetLastPageLines(lines, out _);
        // Example: 25 lines per page and a last page of 18 lines gives 7 padding lines.
        var countRequiredToPad = transcriptLinesPerPage - remainingLastPageLines.Count;
        if (countRequiredToPad > 0)
        {
            InsertEndingBlankLines(lines, countRequiredToPad, lineCountsByPage, transcriptLinesPerPage);
        }
        #endregion
    }

    private static void InsertStartingBlankLines(ObservableList<ITranscriptLineViewModel> lines, int count,
        Dictionary<int, int> lineCountsByPage,
        int transcriptLinesPerPage)
    {
        ITranscriptLineViewModel firstLine = lines[0];
        // Clones start from the first line, and factory index i becomes offset i - 1, so their
        // positions are provisional; both callers renumber with ReassignPageLines right after. The
        // first line's page count grows by count.
        InsertBlankLines(lines, 0, count, (i) => CloneLine(firstLine, i - 1, transcriptLinesPerPage));
        lineCountsByPage[firstLine.Item.Page] += count;
    }

    private static void InsertEndingBlankLines(ObservableList<ITranscriptLineViewModel> lines, int count,
        Dictionary<int, int> lineCountsByPage,
        int transcriptLinesPerPage)
    {
        ITranscriptLineViewModel lastLine = lines[lines.Count - 1];
        // Called only from TrimAndPadPages with offsets 1 through count after the last line, so
        // PageLine.AddLines gives the final positions; no renumbering follows.
        InsertBlankLines(lines, lines.Count, count, (i) => CloneLine(lastLine, i + 1, transcriptLinesPerPage));
        lineCountsByPage[lastLine.Item.Page] += count;
    }

    // Builds a blank placeholder from source: empty text, unsynced, keeping the segment barcode
    // id. Its video range has zero length, at source's start for a negative offset and at its end
    // otherwise. LineIndex and PageLine are offset from source's.
    private static ITranscriptLineViewModel CloneLine(ITranscriptLineViewModel source, int offset, int linesPerPage)
    {
        var videoTimeRange = offset < 0
            ? new TimeRange(source.SyncInfo.VideoTimeRange.Begin, source.SyncInfo.VideoTimeRange.Begin)
            : new TimeRange(source.SyncInfo.VideoTimeRange.End, source.SyncInfo.VideoTimeRange.End);
        var cloned = source.Clone(true, true);

        cloned.LineIndex = source.LineIndex + offset;
        cloned.SyncInfo = TranscriptLineSyncInfo.Unsynced(
            videoTimeRange,
            source.SyncInfo.SegmentBarcodeId);
        cloned.Item.IsSynced = false;
        cloned.Item.Text = string.Empty;
        cloned.SetPageLine(source.Item.PageLine.AddLines(offset, linesPerPage));
        return cloned;
    }

    private static void InsertBlankLines(ObservableList<ITranscriptLineViewModel> lines, int atIndex, int count,
        Func<int, ITranscriptLineViewModel> factory)
    {
        // Clones are gathered first and then added in one InsertRange call.
        var buffer = new List<ITranscriptLineViewModel>();
        for (var i = 0; i < count; i++)
        {
            var clonedLine = factory(i);
            buffer.Add(clonedLine);
        }

        lines.InsertRange(atIndex, buffer.AsReadOnlyArray());
    }

    // Saves text changes only. Each line whose text differs from the baseline at the same index
    // becomes an edited line at its current page and line, with trimmed prefix and text. The list
    // replaces the designation's EditedLines. Without a designation nothing is saved and the base
    // handler is not called.
    protected override async Task OnYesResult()
    {
        Designation? designation = Designation;
        if (designation == null)
        {
            return;
        }

        await CommitPendingViewChanges();

        List<TranscriptLine> edits = new();
        IReadOnlyArray<TranscriptLine> originalLines = OriginalLines ?? ReadOnlyArray<TranscriptLine>.Empty;
        var transcriptLines = Lines.ReadOnly;
        var countsAreEqual = originalLines.Count == transcriptLines.Count;
        // The index-by-index diff needs the same number of lines as the baseline, and Guard.IsTrue
        // enforces it.
        Guard.IsTrue(countsAreEqual);

        for (var i = 0; i < transcriptLines.Count; i++)
        {
            TranscriptLine edittedLine = transcriptLines[i].Item;
            // Text is compared before trimming, so a whitespace-only difference still yields an
            // edit. Because the baseline excludes edits, earlier saved edits differ again and are
            // kept.
            if (originalLines[i].Text != edittedLine.Text)
            {
                edits.Add(new TranscriptLine
                {
                    PageLine = edittedLine.PageLine,
                    Prefix = edittedLine.Prefix?.Trim() ?? string.Empty,
                    Text = edittedLine.Text?.Trim() ?? string.Empty,
                    IsEdited = true
                });
            }
        }

        // EditedLines is overwritten rather than merged, and the designation is then saved through
        // a repository write before the base result runs.
        designation.GetAttributes().EditedLines = edits;
        await CaseContext.Repository.Write(w => w.Save(designation));
        await base.OnYesResult();
    }

    protected override void OnViewAppearing()
    {
        base.OnViewAppearing();
        // Loads the lines with stored edits applied.
        LoadLines(false);
    }

    // Has two paths. For a full deposition transcript, each line is cloned into a model. For a
    // designation, its lines are loaded with or without stored edits, and the edit-free lines
    // become OriginalLines.
    private void LoadLines(bool doNotIncludeEdits = false)
    {
        if (Deposition == null)
        {
            return;
        }

        if (!Deposition.TryGetTranscriptLines(out var originalLines))
        {
            return;
        }

        Designation? designation = Designation;
        if (designation == null && Deposition != null)
        {
            // Skipping the reload keeps in-memory edits and shifts when the view appears again or
            // when TopLine asks for lines.
            if (Lines.Count > 0) // transcript already loaded
            {
                CheckShiftability();
                return;
            }

            //show all lines and allow all editing
            IReadOnlyArray<ITranscriptLineViewModel> lines =
                originalLines.Select((l, i) => TranscriptToolkit.CreateLineModel(l.Clone(true), Deposition, i))
                    .ToReadOnly();
            Transcript.SetLines(lines);
            CheckShiftability();
            return;
        }

        if (designation == null)
        {
            return;
        }

        IReadOnlyArray<TranscriptLine> designationLines = designation.GetDesignationLines(true);
        // The second call also reports indexRange, whose Begin numbers the models below.
        IReadOnlyArray<TranscriptLine> designationLinesWithEdits = designation.GetDesignationLines(false, out var indexRange);
        // A count mismatch between the two variants cannot be diffed index by index, so the editor
        // is emptied instead.
        if (designationLines.Count == 0 || designationLines.Count != designationLinesWithEdits.Count)
        {
            // no designation lines or there could be some error
            OriginalLines = ReadOnlyArray<TranscriptLine>.Empty;
            Transcript.SetLines(ReadOnlyArray<ITranscriptLineViewModel>.Empty);
            CheckShiftability();
            return;
        }

        if (doNotIncludeEdits)
        {
            IsTextEdited = false;
            // Revert: the edit-free lines are shown and the edited flag is cleared.
            designationLinesWithEdits = designationLines;
        }
        else
        {
            var isTextEdited = false;
            // Any text difference at the same index marks the designation as edited.
            for (var i = 0; i < designationLines.Count; i++)
            {
                if (designationLines[i].Text != designationLinesWithEdits[i].Text)
                {
                    isTextEdited = true;
                    break;
                }
            }

            IsTextEdited = isTextEdited;
        }

        var lineModels = designationLinesWithEdits.Select((l, i) =>
                TranscriptToolkit.CreateLineModel(l.Clone(true), Deposition, indexRange.Begin + i))
            .ToReadOnly();
        lineModels[0].ForcePageNumber = true;
        Transcript.SetLines(lineModels);
        CheckShiftability();
        // The baseline is stored after the lines are set, and it is the edit-free variant even
        // when edits are shown.
        OriginalLines = designationLines;
    }
    #endregion

    // The search, replace and navigation commands below forward straight to the transcript view
    // model.
    public void GoToSelectedPage()
    {
        this.Transcript.GoToSelectedPage();
    }

    public void FindAll()
    {
        this.Transcript.FindAll();
    }

    public void FindNext()
    {
        this.Transcript.FindNext();
    }

    public void FindPrevious()
    {
        this.Transcript.FindPrevious();
    }

    public void Find()
    {
        this.Transcript.Find();
    }

    public void ClearSearch()
    {
        this.Transcript.ClearSearch();
    }

    public void Replace()
    {
        this.Transcript.Replace();
    }

    public void ReplaceAndFindNext()
    {
        this.Transcript.ReplaceAndFindNext();
    }

    public void ReplaceAll()
    {
        this.Transcript.ReplaceAll();
    }

    private void CheckShiftability()
    {
        // Sets the Can flags from the current lines: all are false when Lines is empty, and
        // otherwise the forward shifts and renumbering are true.
        IReadOnlyArray<ITranscriptLineViewModel> lines = Lines.ReadOnly;
        if (lines.Count == 0)
        {
            CanShiftLineNumbersForward = false;
            CanShiftLineNumbersBackward = false;
            CanShiftPageNumbersForward = false;
            CanShiftPageNumbersBackward = false;
            CanShiftPageNumbersBackward = false;
            CanRenumberPages = false;
            return;
        }

        ITranscriptLineViewModel firstLine = lines[0];
        ITranscriptLineViewModel lastLine = lines[lines.Count - 1];
        var firstPage = firstLine.Item.PageLine.Page;
        var numPages = lastLine.Item.PageLine.Page - firstPage + 1;
        var firstPageHasBlankLines = string.IsNullOrWhiteSpace(firstLine.Item.Text);

        // Backward line shifts need room: a first page above 1, a span of more than one page
        // number, or a blank first line. Example: a single page 1 that starts with text gives
        // false. The backward page shift does not consider the blank line.
        CanShiftLineNumbersBackward = (firstPage > 1 || numPages > 1) || firstPageHasBlankLines;
        CanShiftPageNumbersBackward = firstPage > 1 || numPages > 1;
        CanShiftLineNumbersForward = true;
        CanShiftPageNumbersForward = true;
        CanRenumberPages = true;
    }

    private ITranscriptToolkit TranscriptToolkit { get; }
    public ITranscriptViewModel Transcript { get; }

    // The transcript's own collection; every shift changes it in place.
    public ObservableList<ITranscriptLineViewModel> Lines => Transcript.Lines;

    public Designation? Designation
    {
        get => _designation;
        set
        {
            // On a change to a non-null designation, Deposition comes from its grandparent when
            // there is one, and the display name switches. Setting it to null leaves both
            // unchanged.
            if (!Notifier.SetProperty(ref _designation, value)) return;
            if (value != null)
            {
                Deposition = value?.Parent?.Parent ?? Deposition;
                DisplayName = "Edit Designation Text";
            }

            OnPropertyChanged(nameof(IsDesignation));
            OnPropertyChanged(nameof(IsFullTranscript));
            OnPropertyChanged(nameof(CanRevertChanges));
        }
    }

    public ITranscriptLineViewModel? SelectedTranscriptLine
    {
        get => _selectedTranscriptLine;
        set
        {
            if (!Notifier.SetProperty(ref _selectedTranscriptLine, value))
            {
                return;
            }

            // The selection is pushed into the transcript view model.
            Transcript.SelectedLine = value;
            OnPropertyChanged(nameof(HasSelectedTranscriptLine));
            OnPropertyChanged(nameof(SelectedTranscriptLine));
        }
    }

    public bool HasSelectedTranscriptLine => SelectedTranscriptLine != null;

    public Deposition? Deposition
    {
        get => _deposition;
        set => Notifier.SetProperty(ref _deposition, value);
    }

    // Reverting is offered for any designation, independent of IsTextEdited.
    public bool CanRevertChanges => IsDesignation;
    public bool IsDesignation => Designation != null;
    public bool IsFullTranscript => Designation is null;

    public bool IsTextEdited
    {
        get => _isTextEdited;
        set
        {
            if (!Notifier.SetProperty(ref _isTextEdited, value))
            {
                return;
            }

            OnPropertyChanged(nameof(CanRevertChanges));
        }
    }

    public bool CanShiftPageNumbersForward
    {
        get => _canShiftPageNumbersForward;
        set => Notifier.SetProperty(ref _canShiftPageNumbersForward, value);
    }

    public bool CanShiftPageNumbersBackward
    {
        get => _canShiftPageNumbersBackward;
        set => Notifier.SetProperty(ref _canShiftPageNumbersBackward, value);
    }

    public bool CanShiftLineNumbersForward
    {
        get => _canShiftLineNumbersForward;
        set => Notifier.SetProperty(ref _canShiftLineNumbersForward, value);
    }

    public bool CanShiftLineNumbersBackward
    {
        get => _canShiftLineNumbersBackward;
        set => Notifier.SetProperty(ref _canShiftLineNumbersBackward, value);
    }

    public bool CanRenumberPages
    {
        get => _canRenumberPages;
        set => Notifier.SetProperty(ref _canRenumberPages, value);
    }

    public ITranscriptLineViewModel? TranscriptTopLine
    {
        get => Transcript.TranscriptTopLine;
        set => Transcript.TranscriptTopLine = value;
    }

    public PageLine? TopLine
    {
        get => Transcript.TopLine;
        set
        {
            if (Lines.Count == 0)
            {
                // An empty editor loads its lines first, so the position applies to loaded lines.
                LoadLines();
            }

            Transcript.TopLine = value;
        }
    }
}
