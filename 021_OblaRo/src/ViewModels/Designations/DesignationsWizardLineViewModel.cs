/*
 * Holds one text line of a designations wizard, parses it into a list ID and name, a transcript, a
 * highlighter or a page/line range, and validates it against the lines above it. Setting Text
 * trims it and starts ReparseText, which tries those forms in that order and stores the match
 * through one of the SetAs methods. Those methods clear the other three objects and set Type,
 * whose setter raises change notifications for the derived flags through the main-thread
 * dispatcher. When a SetAs method is called from outside parsing, IsSettingText is false and the
 * line's text is rewritten in its serialized form. Validate walks the wizard's lines in order,
 * takes the nearest earlier list and transcript lines as context, and sets Error or Warning. Any
 * error turns the Is flags off, so an invalid line stops counting as context for the lines below
 * it.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using Autofac.Features.Indexed;
using OblaRo.Collections;
using OblaRo.Comparers;
using OblaRo.Data;
using OblaRo.Extensions;
using OblaRo.IO;
using OblaRo.Models;
using OblaRo.Services;
using OblaRo.Threading;
using OblaRo.Transcripts;
using OblaRo.Utils;

namespace OblaRo.ViewModels.Designations
{
    [ServiceRegistration(CreationPolicy.PerDependency, typeof(IDesignationsWizardLineViewModel))]
    public class DesignationsWizardLineViewModel : ViewModelBase, IDesignationsWizardLineViewModel
    {
        /// <summary>
        /// Reported by Validate when IsTagNotAlone finds a bracketed tag sharing its line with
        /// other text.
        /// </summary>
        const string TagNotAloneError = "A tag must be on its own line.";

        string _error;
        string _warning;
        string _text;
        bool _hasValidated;
        Highlighter _highlighter;
        Deposition _deposition;
        /// <summary>
        /// The SetAs methods keep at most one of these four record fields set and record which one
        /// in _type; the effective highlighter and deposition are separate values used only by the
        /// tooltip.
        /// </summary>
        Designation _designation;
        DesignationScript _scriptRecord;
        Highlighter _effectiveHighlighter;
        Deposition _effectiveDeposition;
        DesignationWizardLineType _type;

        /// <summary>
        /// The wizard supplies the sibling lines, highlighters, transcripts and non-list IDs used
        /// in parsing and validation, and the case context's repository creates new records.
        /// </summary>
        public DesignationsWizardLineViewModel(ICaseContext caseContext, ITranscriptToolkit transcriptToolkit, IDesignationsWizardViewModel wizardModel, IViewModelContext viewModelContext) : base(viewModelContext)
        {
            CaseContext = caseContext;
            WizardModel = wizardModel;
            TranscriptToolkit = transcriptToolkit;
        }

        /// <summary>
        /// Returns false with Error set on the first failed check; it may also set a Warning while
        /// still returning true. The finally block marks the line validated on every return path.
        /// </summary>
        public bool Validate()
        {
            bool stickyNote;
            bool numericText;
            try
            {
                Error = null;
                // The Warning setter raises notifications even when the value is unchanged, so it
                // is only cleared when something is there.
                if (Warning != null)
                {
                    Warning = null;
                }

                // Because Error was just cleared, IsIgnored holds exactly when Type is Unknown.
                // Ignored lines, and typed lines whose record is null, fall through to the text
                // checks below.
                if (!IsIgnored)
                {
                    if (Designation != null)
                    {
                        // Ensure that there is a list ID and transcript specified before this point
                        // Find the preceding script record, if any
                        DesignationScript scriptRecord = null;

                        // ReSharper disable once SuggestVarOrType_SimpleTypes
                        Deposition deposition = null;

                        // Walks from the top, remembering the last list and transcript lines seen,
                        // and stops at this line, so only lines at or above it give context. Lines
                        // with errors report false from IsScript and IsDeposition and are skipped.
                        foreach (var model in WizardModel.Lines.ReadOnly)
                        {
                            if (model.IsScript)
                            {
                                scriptRecord = model.ScriptRecord;
                            }
                            else if (model.IsDeposition)
                            {
                                deposition = model.Deposition;
                            }

                            // ReSharper disable once InvertIf
                            if (model == this)
                            {
                                if (scriptRecord == null && deposition == null)
                                {
                                    Error = "No list ID or transcript specified.";
                                    return false;
                                }

                                if (scriptRecord == null)
                                {
                                    Error = "No list ID specified.";
                                    return false;
                                }

                                if (deposition == null)
                                {
                                    Error = "No transcript specified.";
                                    return false;
                                }

                                // The page checks are computed here but reported only after the
                                // line and segment checks pass.
                                var limit = Designation.Limit.PageLineRange;
                                var transcript = deposition.Transcript;
                                var isFirstPageWithinRange = limit.BeginPage >= transcript.PageLineRange.Begin.Page;
                                var isFirstLineWithinRange = limit.Begin.Line <= transcript.LinesPerPage;

                                var isLastPageWithinRange = limit.EndPage <= transcript.PageLineRange.End.Page;
                                var isLastLineWithinRange = limit.End.Line <= transcript.LinesPerPage;

                                if (!isFirstLineWithinRange || !isLastLineWithinRange)
                                {
                                    Error = "Page/line is out of range.";
                                    return false;
                                }

                                if (!deposition.TryGetTranscriptLines(out var transcriptLines))
                                {
                                    Error = "Transcript file could not be found.";
                                    return false;
                                }

                                var firstLineIndex = transcriptLines.FindLineIndex(limit.Begin);
                                var lastLineIndex = transcriptLines.FindLineIndex(limit.End);
                                // Both ends are inclusive, so indexes 10 through 14 give 5 lines.
                                var numLines = lastLineIndex - firstLineIndex + 1;
                                // A warning is only considered when at least one line in the range
                                // carries a Q/A prefix.
                                bool containsPrefixes = transcriptLines.Skip(firstLineIndex).Take(numLines).ToList().Any((d) => d.IsPrefixed);

                                Warning = null;
                                if (containsPrefixes)
                                {
                                    // We cannot offer isSynced for last because if the last line were a synced subsequent Q/A prefix, we wouldn't be here.
                                    TranscriptLine firstLine = transcriptLines[firstLineIndex];
                                    bool firstLineHasPrefix = firstLine.IsPrefixed;
                                    // Stays true unless a later synced line in the same video is
                                    // found without a prefix, so a range running to the end of the
                                    // video or the transcript is not warned about at its end.
                                    bool lastLineHasPrefix = true;

                                    var nextLineIndex = lastLineIndex + 1;

                                    // The scan runs only when at least two lines follow the range,
                                    // e.g. with 100 lines and the range ending at index 97 it
                                    // scans indexes 98 and 99, but ending at 98 it does not scan.
                                    if (nextLineIndex < transcriptLines.Count - 1)
                                    {
                                        // The first synced line after the range decides whether
                                        // the range ends at a prefix; the scan stops early when
                                        // the video ID changes.
                                        foreach (var line in transcriptLines.Skip(nextLineIndex))
                                        {
                                            if (line.VideoId != firstLine.VideoId)
                                            {
                                                break;
                                            }

                                            if (line.IsSynced)
                                            {
                                                lastLineHasPrefix = line.IsPrefixed;
                                                break;
                                            }
                                        }
                                    }

                                    if (!firstLineHasPrefix && !lastLineHasPrefix)
                                    {
                                        Warning = "Designation doesn't begin or end at a Q/A prefix";
                                    }
                                    else if (!firstLineHasPrefix)
                                    {
                                        Warning = "Designation doesn't begin at a Q/A prefix";
                                    }
                                    else if (!lastLineHasPrefix)
                                    {
                                        Warning = "Designation doesn't end at a Q/A prefix";
                                    }
                                }

                                // Finds the transcript segments holding each end of the range
                                // among the deposition's loaded children, which ReparseText loads
                                // before accepting a transcript line.
                                var firstSegment = TranscriptToolkit.FindSegment(limit.Begin, deposition.Children.ReadOnly);
                                var lastSegment = TranscriptToolkit.FindSegment(limit.End, deposition.Children.ReadOnly);

                                DesignationSegmentSplit.SegmentSplitProblem error;
                                IReadOnlyArray<PageLineRange> splitLimits;

                                // TrySplit decides whether the range can be cut across those
                                // segments; its problem code is turned into the shown error text.
                                if (!DesignationSegmentSplit.TrySplit(limit, firstSegment, lastSegment, deposition.Children.ReadOnly, out splitLimits, out error))
                                {
                                    Error = DesignationSegmentSplit.GetErrorText(error);
                                    return false;
                                }

                                if (!isFirstPageWithinRange)
                                {
                                    Error = "First page is before first page of transcript.";
                                    return false;
                                }

                                // ReSharper disable once InvertIf
                                if (!isLastPageWithinRange)
                                {
                                    Error = "Last page is after last page of transcript.";
                                    return false;
                                }

                                // This line has been checked, so the remaining lines need not be
                                // read.
                                break;
                            }
                        }

                        return true;
                    }

                    // A transcript line is accepted once it has been recognized.
                    if (Deposition != null)
                    {
                        return true;
                    }

                    if (ScriptRecord != null)
                    {
                        // Compares only with list lines above this one, so of two duplicates the
                        // lower line gets the error.
                        foreach (var model in WizardModel.Lines.ReadOnly)
                        {
                            if (model != this && model.IsScript)
                            {
                                // IDs are compared with BarcodeComparer rather than plain string
                                // equality.
                                if (BarcodeComparer.Default.Equals(model.ScriptRecord.Id, ScriptRecord.Id))
                                {
                                    Error = "List ID is already in use.";
                                    return false;
                                }

                                // Names are compared case-insensitively, and blank names on
                                // earlier lines never count as duplicates.
                                if (!string.IsNullOrWhiteSpace(model.ScriptRecord.Name) && model.ScriptRecord.Name.Equals(ScriptRecord.Name, StringComparison.OrdinalIgnoreCase))
                                {
                                    Error = "List name is already in use.";
                                    return false;
                                }
                            }

                            if (model == this)
                            {
                                break;
                            }
                        }

                        // A list ID must also differ from every ID the wizard reports as non-list.
                        foreach (var id in WizardModel.NonScriptIds)
                        {
                            if (BarcodeComparer.Default.Equals(id, ScriptRecord.Id))
                            {
                                Error = "List ID is already in use.";
                                return false;
                            }
                        }

                        return true;
                    }

                    if (Highlighter != null)
                    {
                        return true;
                    }
                }

                // Reached for ignored lines and for typed lines with no record; the text is
                // examined to explain why nothing was recognized.
                stickyNote = IsTextBracketed();
                numericText = IsTextNumeric();

                if (IsTagNotAlone())
                {
                    Error = TagNotAloneError;
                    return false;
                }

                // A leading bracket means a tag that matched no known transcript or highlighter,
                // so the message names the tag kind the serializer recognizes.
                if (stickyNote)
                {
                    if (DesignationSerializer.IsTranscriptTag(Text))
                    {
                        Error = "Unknown transcript.";
                    }
                    else if (DesignationSerializer.IsHighlighterTag(Text))
                    {
                        Error = "Unknown highlighter.";
                    }
                    else
                    {
                        Error = "Invalid tag.";
                    }
                    return false;
                }

                // Unbracketed text with any digit is taken as a failed page/line range; text
                // without digits is accepted and stays ignored.
                if (numericText)
                {
                    Error = "Invalid page/line range";
                    return false;
                }

                return true;
            }
            finally
            {
                HasValidated = true;
            }
        }

        public void SetAsHighlighter(Highlighter highlighter)
        {
            // An unchanged highlighter returns early, leaving text and Type as they are.
            if (!Notifier.SetProperty(ref _highlighter, highlighter, nameof(SetAsHighlighter)))
            {
                return;
            }

            // During parsing the typed text is kept; otherwise the text becomes the serialized ID.
            if (!IsSettingText)
            {
                SetTextInternal(DesignationSerializer.SerializeHighlighterId(highlighter));
            }

            // The other fields are cleared without notifications, because the Type setter raises
            // them for every record property.
            _deposition = null;
            _designation = null;
            _scriptRecord = null;
            Type = DesignationWizardLineType.Highlighter;
        }

        public void SetAsDeposition(Deposition deposition)
        {
            if (!Notifier.SetProperty(ref _deposition, deposition, nameof(SetAsDeposition)))
            {
                return;
            }

            if (!IsSettingText)
            {
                SetTextInternal(DesignationSerializer.SerializeDepositionId(deposition));
            }

            _highlighter = null;
            _designation = null;
            _scriptRecord = null;
            Type = DesignationWizardLineType.Deposition;
        }

        /// <summary>
        /// Works like SetAsHighlighter, but writes the serialized list ID and name.
        /// </summary>
        public void SetAsScript(DesignationScript script)
        {
            if (!Notifier.SetProperty(ref _scriptRecord, script, nameof(SetAsScript)))
            {
                return;
            }

            if (!IsSettingText)
            {
                SetTextInternal(DesignationSerializer.SerializeScriptIdName(script));
            }

            _deposition = null;
            _designation = null;
            _highlighter = null;
            Type = DesignationWizardLineType.Script;
        }

        /// <summary>
        /// Swaps the record of an existing list line without touching its text or Type; other line
        /// types ignore the call.
        /// </summary>
        public void ReplaceScript(DesignationScript script)
        {
            if (Type != DesignationWizardLineType.Script)
            {
                return;
            }
            if (!Notifier.SetProperty(ref _scriptRecord, script, nameof(ReplaceScript)))
            {
                return;
            }

            OnPropertyChanged(nameof(ScriptRecord));
        }

        /// <summary>
        /// Works like SetAsHighlighter, but writes the serialized page/line range.
        /// </summary>
        public void SetAsDesignation(Designation designation)
        {
            // ReSharper disable once ArrangeThisQualifier
            if (!Notifier.SetProperty(ref _designation, designation, nameof(SetAsDesignation)))
            {
                return;
            }

            if (!IsSettingText)
            {
                var pageLineRange = designation.Limit.PageLineRange;
                SetTextInternal(DesignationSerializer.SerializePageLineRange(pageLineRange));
            }

            _deposition = null;
            _scriptRecord = null;
            _highlighter = null;
            Type = DesignationWizardLineType.Designation;
        }

        /// <summary>
        /// Leaves Text as it is; only the parsed meaning is dropped.
        /// </summary>
        public void SetAsUnknown()
        {
            _highlighter = null;
            _deposition = null;
            _designation = null;
            _scriptRecord = null;
            Type = DesignationWizardLineType.Unknown;
        }

        public override string ToString()
        {
            // The doubled braces are literal, so the result is the text and the base string
            // wrapped in braces.
            return $"{{{Text} {base.ToString()}}}";
        }

        void SetTextInternal(string text, bool doNotParse = false)
        {
            // Only carriage returns and line feeds are trimmed from the ends; spaces stay, and
            // unchanged text does nothing further.
            text = text?.Trim('\r', '\n');

            if (!Notifier.SetProperty(ref _text, text, nameof(SetTextInternal)))
            {
                return;
            }

            // HasValidated is reset so the line shows as unchecked until Validate runs again.
            using (BeginNotifySuspensionScope())
            {
                HasValidated = false;
                // doNotParse is ignored for blank text, which is always reparsed so the line
                // becomes Unknown.
                bool reparseText = string.IsNullOrWhiteSpace(text) || !doNotParse;
                if (reparseText)
                {
                    // Not awaited: ReparseText runs synchronously until its first await, which
                    // only the transcript branch reaches, so other forms are applied before this
                    // method returns.
                    ReparseText().HandleFaulted();
                }
            }

            // Raised after the suspension scope ends, so listeners see the new text last.
            OnPropertyChanged(nameof(Text));
            OnPropertyChanged(nameof(DesignationToolTip));
        }

        async Task ReparseText()
        {
            try
            {
                // Set so the SetAs methods keep the typed text instead of replacing it with the
                // serialized form.
                IsSettingText = true;

                var trimmedText = Text?.Trim('\r', '\n');
                // parse text into a DesignationScript

                if (!string.IsNullOrWhiteSpace(trimmedText))
                {
                    // List ID and name is tried first; an existing record is reused and edited in
                    // place, otherwise a new one is created in the repository.
                    if (DesignationSerializer.TryParseScriptIdName(trimmedText, out var id, out var name))
                    {
                        var scriptRecord = ScriptRecord ?? CaseContext.Repository.CreateRecord<DesignationScript>();

                        scriptRecord.Id = id;
                        scriptRecord.Name = name;

                        SetAsScript(scriptRecord);
                    }
                    else
                    {
                        var highlighters = WizardModel.Highlighters;
                        var depositions = WizardModel.Depositions;

                        // Highlighters and transcripts are matched only against those the wizard
                        // currently offers.
                        if (DesignationSerializer.TryParseHighlighter(trimmedText, out var highlighter, highlighters))
                        {
                            SetAsHighlighter(highlighter);
                        }
                        else if (DesignationSerializer.TryParseDeposition(trimmedText, out var deposition, depositions))
                        {
                            // Children are loaded before the line becomes a transcript line, since
                            // Validate reads them to find segments.
                            await deposition.LoadChildren(CaseContext.Repository);

                            // The text may have been edited during the load; the result is applied
                            // only if the text still matches, otherwise the newer reparse wins.
                            if (string.Equals(Text?.Trim('\r', '\n'), trimmedText, StringComparison.Ordinal))
                            {
                                // Set again because a reparse finishing during the await clears
                                // the flag in its finally block.
                                IsSettingText = true;
                                SetAsDeposition(deposition);
                                // The wizard's lines are validated again once the transcript is
                                // ready.
                                WizardModel.ValidateLines();
                            }
                        }
                        else if (!HasBracket() && PageLineRange.TryParse(Text, out var pageLineRange))
                        {
                            // An existing designation is reused, but it always gets a fresh limit
                            // holding the parsed range.
                            var designation = Designation ?? CaseContext.Repository.CreateRecord<Designation>();
                            designation.Limit = designation.CreateLimit();
                            designation.Limit.PageLineRange = pageLineRange;

                            SetAsDesignation(designation);
                        }
                        else
                        {
                            SetAsUnknown();
                        }
                    }
                }
                else
                {
                    SetAsUnknown();
                }
            }
            finally
            {
                IsSettingText = false;
            }
        }

        /// <summary>
        /// True only when the whitespace-trimmed text begins with an opening bracket.
        /// </summary>
        bool IsTextBracketed()
        {
            var trimmedText = Text?.Trim();

            if (string.IsNullOrWhiteSpace(trimmedText))
            {
                return false;
            }

            return trimmedText.StartsWith("[");
        }

        /// <summary>
        /// Bracketed text never counts, so "[T1 2]" is not numeric while "page 12" is.
        /// </summary>
        bool IsTextNumeric()
        {
            var trimmedText = Text?.Trim();

            if (string.IsNullOrWhiteSpace(trimmedText) || IsTextBracketed())
            {
                return false;
            }

            return trimmedText.Any(char.IsDigit);
        }

        /// <summary>
        /// Checks the untrimmed text for either bracket anywhere.
        /// </summary>
        bool HasBracket()
        {
            var text = Text;
            return text != null && (text.Contains('[') || text.Contains(']'));
        }

        /// <summary>
        /// For text starting with a bracket: "[T1] 12:3" is true because the first closing bracket
        /// is not last and the text does not end with one, "[T1]" is false, and text ending in a
        /// bracket with a second closing bracket earlier depends on ContainsTag from index 1.
        /// </summary>
        bool IsTagNotAlone()
        {
            var trimmedText = Text?.Trim();

            if (string.IsNullOrEmpty(trimmedText))
            {
                return false;
            }

            if (trimmedText.StartsWith('['))
            {
                var indexClosingBracket = trimmedText.IndexOf(']');
                return indexClosingBracket >= 0 &&
                       indexClosingBracket < trimmedText.Length - 1 &&
                       (!trimmedText.EndsWith(']') || DesignationSerializer.ContainsTag(trimmedText, startIndex: 1));
            }
            else if (!DesignationSerializer.ContainsTag(trimmedText))
            {
                return HasBracket() && trimmedText.Any(char.IsDigit);
            }

            return true;
        }

        /// <summary>
        /// True while ReparseText is running; the SetAs methods read it to decide whether to
        /// rewrite the text.
        /// </summary>
        bool IsSettingText { get; set; }

        protected ICaseContext CaseContext { get; }

        public IDesignationsWizardViewModel WizardModel { get; }

        public ITranscriptToolkit TranscriptToolkit { get; }

        /// <summary>
        /// Every assignment goes through SetTextInternal and is parsed again.
        /// </summary>
        public string Text
        {
            get => _text;
            set
            {
                SetTextInternal(value);
            }
        }

        public Highlighter Highlighter => _highlighter;

        public Deposition Deposition => _deposition;

        public Designation Designation => _designation;

        public DesignationScript ScriptRecord => _scriptRecord;

        /// <summary>
        /// Both effective values are assigned from outside and only feed the tooltip, which is
        /// notified with them.
        /// </summary>
        public Highlighter EffectiveHighlighter
        {
            get => _effectiveHighlighter;
            set
            {
                if (!Notifier.SetProperty(ref _effectiveHighlighter, value, nameof(EffectiveHighlighter)))
                {
                    return;
                }
                OnPropertyChanged(nameof(EffectiveHighlighter));
                OnPropertyChanged(nameof(DesignationToolTip));
            }
        }

        public Deposition EffectiveDeposition
        {
            get => _effectiveDeposition;
            set
            {
                if (!Notifier.SetProperty(ref _effectiveDeposition, value, nameof(EffectiveDeposition)))
                {
                    return;
                }
                OnPropertyChanged(nameof(EffectiveDeposition));
                OnPropertyChanged(nameof(DesignationToolTip));
            }
        }

        /// <summary>
        /// Null unless the line holds a designation. Joins the range, the effective transcript's
        /// name or its ID when the name is blank, and the effective highlighter's name, skipping
        /// blank parts, e.g. a range and a transcript name only give "range  ·  name".
        /// </summary>
        public string DesignationToolTip
        {
            get
            {
                var limit = Designation?.Limit;

                if (limit == null)
                {
                    return null;
                }

                var deposition = EffectiveDeposition;

                string[] parts = [
                    limit.PageLineRange.ToString(),
                    !string.IsNullOrWhiteSpace(deposition?.Name) ? deposition.Name : deposition?.Id,
                    EffectiveHighlighter?.DisplayName
                ];

                return string.Join("  ·  ", parts.Where((p) => !string.IsNullOrWhiteSpace(p)));
            }
        }

        /// <summary>
        /// Each flag is false while Error is set, so a failing line has no type for other lines'
        /// checks.
        /// </summary>
        public bool IsIgnored => !HasError && Type == DesignationWizardLineType.Unknown;

        public bool IsDeposition => !HasError && Type == DesignationWizardLineType.Deposition;

        public bool IsScript => !HasError && Type == DesignationWizardLineType.Script;

        public bool IsDesignation => !HasError && Type == DesignationWizardLineType.Designation;

        public bool IsHighlighter => !HasError && Type == DesignationWizardLineType.Highlighter;

        /// <summary>
        /// Only Validate sets this to true and only SetTextInternal resets it.
        /// </summary>
        public bool HasValidated
        {
            get => _hasValidated;
            private set
            {
                if (!Notifier.SetProperty(ref _hasValidated, value, nameof(HasValidated)))
                {
                    return;
                }
                OnPropertyChanged(nameof(HasValidated));
            }
        }

        public bool HasWarning => !string.IsNullOrWhiteSpace(Warning);

        public string Warning
        {
            get => _warning;
            set
            {
                // Notifications are raised even when the value is unchanged.
                Notifier.SetProperty(ref _warning, value, nameof(Warning));
                OnPropertyChanged(nameof(IsDeposition));
                OnPropertyChanged(nameof(IsScript));
                OnPropertyChanged(nameof(IsDesignation));
                OnPropertyChanged(nameof(IsHighlighter));
                OnPropertyChanged(nameof(HasWarning));
                OnPropertyChanged(nameof(IsIgnored));
                OnPropertyChanged(nameof(Warning));
            }
        }

        public bool HasError => !string.IsNullOrWhiteSpace(Error);

        public string Error
        {
            get => _error;
            set
            {
                // The Is flags depend on HasError, so they are re-announced with each change.
                Notifier.SetProperty(ref _error, value, nameof(Error));
                OnPropertyChanged(nameof(IsDeposition));
                OnPropertyChanged(nameof(IsScript));
                OnPropertyChanged(nameof(IsDesignation));
                OnPropertyChanged(nameof(IsHighlighter));
                OnPropertyChanged(nameof(HasError));
                OnPropertyChanged(nameof(IsIgnored));
                OnPropertyChanged(nameof(Error));
            }
        }

        public DesignationWizardLineType Type
        {
            get => _type;
            set
            {
                Notifier.SetProperty(ref _type, value, nameof(Type));

                // The notifications are handed to the main-thread dispatcher rather than raised
                // directly, which matters because Type can be set after the transcript load in
                // ReparseText.
                OblaRoContext.MainThreadDispatcher.InvokeAsyncChecked(() =>
                {
                    OnPropertyChanged(nameof(Deposition));
                    OnPropertyChanged(nameof(ScriptRecord));
                    OnPropertyChanged(nameof(Designation));
                    OnPropertyChanged(nameof(Highlighter));
                    OnPropertyChanged(nameof(IsDeposition));
                    OnPropertyChanged(nameof(IsScript));
                    OnPropertyChanged(nameof(IsDesignation));
                    OnPropertyChanged(nameof(IsHighlighter));
                    OnPropertyChanged(nameof(IsIgnored));
                    OnPropertyChanged(nameof(DesignationToolTip));
                    OnPropertyChanged(nameof(Type));
                });

            }
        }

        public int LineNumber => WizardModel.Lines.IndexOf(this) + 1;
    }
}
