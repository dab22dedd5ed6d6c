/*
 * Contract for transcript and designation work: highlighters, designation edits and splits,
 * scripts, links, transcript files, line and segment view models, name and date parsing, and sync
 * timecodes. Writing members such as SetHighlighter, InsertLink and UpdateDesignation take an
 * IRepositoryReadWriteContext, and lookups such as FindSegment and GetFirstSegment take an
 * IRepositoryReadContext, so the caller chooses the repository each call uses. Change notice comes
 * through two async events and the inherited INotify. Several operations are overloaded, and the
 * Try methods return success as a bool with results in out parameters.
 */
using OblaRo.Collections;
using OblaRo.Data;
using OblaRo.IO;
using OblaRo.Models;
using OblaRo.Services;
using OblaRo.Settings;
using OblaRo.Threading;
using OblaRo.ViewModels;
using OblaRo.ViewModels.Designations;
using Color = OblaRo.Drawing.Color;

namespace OblaRo.Transcripts;

public interface ITranscriptToolkit : INotify
{
    /// <summary>
    /// Handlers are of the AsyncEventHandler type rather than a plain EventHandler; the two events
    /// sit beside the Highlighters and Depositions lists.
    /// </summary>
    event AsyncEventHandler HighlightersChanged;
    event AsyncEventHandler DepositionsChanged;

    Highlighter DefaultHighlighter { get; }
    IReadOnlyArray<Highlighter> Highlighters { get; }
    IReadOnlyArray<Deposition> Depositions { get; }
    IFileManager FileManager { get; }
    DesignationSettings Settings { get; }
    Threading.CaseScopedOperation CreateDesignationListOp { get; }

    Task SaveHighlighters(IReadOnlyList<Highlighter> editedHighlighters, RemovedHighlighterBehavior removedBehavior, ICaseContext caseContext);
    Task SaveHighlighters(IReadOnlyList<Highlighter> editedHighlighters, IOkCancelCaptionConfig captions, ICaseContext caseContext);
    /// <summary>
    /// Returns the RemovedHighlighterBehavior that the first SaveHighlighters overload accepts, so
    /// a caller can confirm with the same captions and then save with that answer.
    /// </summary>
    Task<RemovedHighlighterBehavior> ConfirmHighlighterEdits(IReadOnlyList<Highlighter> editedHighlighters, IOkCancelCaptionConfig captions, ICaseContext caseContext);
    IConfirmUpdateTunePositionViewModel CreateConfirmUpdateDialog(TuningMode mode, TimeSpan previousPosition, TimeSpan currentPosition);
    IConfirmAddHighlightersViewModel CreateConfirmAddHighlightersDialog();

    Task<Dictionary<IScriptRecord, List<Deposition>>> GetDepositionOrder(IReadOnlyList<IScriptRecord> scripts, ICaseContext caseContext);
    Color GetRandomHighlighterColor();
    /// <summary>
    /// Both parameters are optional, defaulting to null and false.
    /// </summary>
    Task<string> GetAvailableDesignationScriptId(string? id = null, bool doNotCheckDatabaseIds = false);

    /// <summary>
    /// Synchronous and takes no repository context, unlike the repository-backed setters that
    /// follow; forceUpdateTimeIfUntuned defaults to false.
    /// </summary>
    bool SetRange(Designation designation, PageLineRange pageLineRange, bool forceUpdateTimeIfUntuned = false);
    Task<bool> SetScrollingTextVisible(IReadOnlyList<Designation> designations, bool isVisible, IRepositoryReadWriteContext repo);
    Task<bool> SetDesignationVideoVisible(IReadOnlyList<Designation> designations, bool isVisible, IRepositoryReadWriteContext repo);
    Task<bool> SetHighlighter(IReadOnlyList<Designation> designations, int highlighterId, IRepositoryReadWriteContext repo);

    Task<IReadOnlyArray<DesignationScript>> SplitScript(DesignationScript script, ScriptSplitMethod method, string? startingId, string nameFormat, IRepositoryReadWriteContext repo, IExecutionStatus status);
    Task<DesignationScript> CreateNewDesignationScript(IReadOnlyList<ISceneRecord> scenesToClone, IExecutionStatus status);

    Task PreviewDesignation(Deposition depo, IReadOnlyList<ITranscriptLineViewModel> lines);
    Task PublishImpeachment(Deposition depo, IReadOnlyList<ITranscriptLineViewModel> lines);
    Task<DesignationScript> CreateImpeachmentScript(Deposition depo, IReadOnlyList<ITranscriptLineViewModel> lines, ICaseContext caseContext);
    Task<ISceneRecord> RemoveLines(ISceneRecord scene, Designation designation, PageLineRange range, IRepositoryReadWriteContext repo);
    Task InsertScripts(IReadOnlyList<DesignationScript> scripts, bool backupExistingBefore, IReadOnlyList<string> disallowedBackupIds, IRepositoryReadWriteContext repo);
    Task<List<ISceneRecord>> InsertDesignationScenes(int index, IScriptRecord script, Deposition deposition, Highlighter highlighter, IReadOnlyList<TranscriptLine> transcriptLines, IRepositoryReadWriteContext repo);

    /// <summary>
    /// Three overloads: one takes explicit transcript lines plus doNotConfirmLinkRange, one a
    /// page-line range, and one a range plus offsets from its first and last line.
    /// </summary>
    Task<bool> UpdateDesignation(Designation designation, IReadOnlyList<TranscriptLine> lines, bool doNotConfirmLinkRange, IRepositoryReadWriteContext repo);
    Task<bool> UpdateDesignation(Designation designation, PageLineRange range, IRepositoryReadWriteContext repo);
    Task<bool> UpdateDesignation(Designation designation, PageLineRange range, int offsetFromFirst, int offsetFromLast, IRepositoryReadWriteContext repo);

    Task MergePageToPage(IReadOnlyList<ISceneRecord> scenes, bool saveChanges, ICaseContext caseContext);
    Task<List<IScriptRecord>> RemoveDesignationOverlaps(IReadOnlyList<ICaseRecord> records, bool saveChanges, ICaseContext caseContext);

    Task<ISceneRecord> SplitDesignation(ISceneRecord scene, Designation designation, PageLine firstPageLineAtSplit, int offset, int removeLineCountBeforeSplit, IRepositoryReadWriteContext repo);
    /// <summary>
    /// The shorter overload omits the offset and removeLineCountBeforeSplit arguments.
    /// </summary>
    Task<ISceneRecord> SplitDesignation(ISceneRecord scene, Designation designation, PageLine firstPageLineAtSplit, IRepositoryReadWriteContext repo);

    List<Link> GetLinksOutOfRange(IReadOnlyList<Link> links, IReadOnlyList<TranscriptLine> lines);
    Task<Link> InsertClearLink(Designation designation, TranscriptLine line, TimeSpan? position, IRepositoryReadWriteContext repo);
    Task<Link> InsertLink(Designation designation, TranscriptLine line, IMediaRecord record, bool hideLink, bool hideText, bool hideVideo, bool splitScreen, TimeSpan? position, IRepositoryReadWriteContext repo);

    /// <summary>
    /// Try pattern: the bool reports success and the DTO comes back through the out parameter;
    /// doNotCopyToRecords defaults to false.
    /// </summary>
    bool TryLoadTranscriptDto(Deposition depo, out Dto.TranscriptDto dto, bool doNotCopyToRecords = false);
    /// <summary>
    /// Both overloads default maxBackupCount to 0; this one pairs the DTO with a Transcript, the
    /// other takes an explicit XML path.
    /// </summary>
    void SaveTranscriptDto(Dto.TranscriptDto dto, Transcript transcript, int maxBackupCount = 0);
    void SaveTranscriptDto(string xmlPath, Dto.TranscriptDto dto, int maxBackupCount = 0);

    IEditTranscriptInfoViewModel CreateEditTranscriptInfoDialog();
    /// <summary>
    /// Takes the whole list, while CreateLineModel takes one line together with its lineIndex.
    /// </summary>
    List<ITranscriptLineViewModel> CreateLineModels(IReadOnlyList<TranscriptLine> lines, Deposition deposition);
    ITranscriptLineViewModel CreateLineModel(TranscriptLine line, Deposition deposition, int lineIndex);
    ITranscriptSegmentViewModel CreateSegmentModel(DepositionSegment segment);
    /// <summary>
    /// The async form reads segments for a deposition through the repository; the synchronous form
    /// searches a supplied list. Both return a nullable segment.
    /// </summary>
    Task<DepositionSegment?> FindSegment(PageLine pageLine, Deposition deposition, IRepositoryReadContext repo);
    DepositionSegment? FindSegment(PageLine pageLine, IReadOnlyList<DepositionSegment> segments);
    Task<DepositionSegment?> GetFirstSegment(Deposition deposition, IReadOnlyList<TranscriptLine> transcriptLines, IRepositoryReadContext repo);


    /// <summary>
    /// Every identifying input is nullable, prompt defaults to ShowUserPrompt.IfNeeded, and the
    /// result is nullable.
    /// </summary>
    Task<TranscriptInfo?> GetTranscriptInfo(
        string? firstName,
        string? lastName,
        DateTime? date,
        string? depoId,
        bool? isNonDepoTranscript,
        string? transcriptPath,
        int? linesPerPage,
        ShowUserPrompt prompt = ShowUserPrompt.IfNeeded);
    /// <summary>
    /// Yields the time range and maxLineTime together; the bool reports whether they were found.
    /// </summary>
    bool TryGetTimeRange(Deposition deposition, PageLineRange pageLineRange, out TimeRange timeRange, out TimeSpan maxLineTime);
    bool TryParsePrefixAndText(string transcriptLine, out string prefix, out string textWithoutPrefix);
    bool TryParseSeconds(string time, out TimeSpan t);
    Task<string> GetFirstAvailableName(string name, IRepositoryReadContext repo);
    /// <summary>
    /// afterEach defaults to null, and isLastNameFirst defaults to false here and in the three name
    /// helpers below.
    /// </summary>
    string GetLastFirstInitials(string name, string? afterEach = null, bool isLastNameFirst = false);
    string GetFirstInitialLastName(string name, bool isLastNameFirst = false);
    string[] SplitToFirstLastName(string name, bool isLastNameFirst = false);
    string JoinName(string firstName, string lastName, bool lastBeforeFirst = false);

    bool TryParseTranscriptDate(string str, out DateTime date);
    /// <summary>
    /// Also reports through out parameters whether the string held a time and whether it held a
    /// date.
    /// </summary>
    bool TryParseTranscriptDate(string str, out DateTime date, out bool hasTime, out bool hasDate);
    /// <summary>
    /// Gives four results through out parameters: first name, last name, nonDepoName and a date,
    /// from the transcript name and an optional date.
    /// </summary>
    void GetDeponentNameAndDate(string transcriptName, DateTime? transcriptDate, out string firstName, out string lastName, out string nonDepoName, out DateTime date);

    Task SaveTranscript(Deposition depo, IReadOnlyList<ITranscriptSegmentViewModel> segmentVms, IReadOnlyList<ITranscriptLineViewModel> lines, IRepository repository);

    /// <summary>
    /// Receives allLines and allSegments along with the target line and segment.
    /// </summary>
    Task SetTimecode(TimeSpan syncBegin, ITranscriptLineViewModel line, ITranscriptSegmentViewModel segment, IReadOnlyList<ITranscriptLineViewModel> allLines, IReadOnlyList<ITranscriptSegmentViewModel> allSegments);

    Task ClearTimecode(IReadOnlyList<ITranscriptLineViewModel> lines);
    /// <summary>
    /// Returns a list of problem view models for the given lines and segments.
    /// </summary>
    Task<List<ITranscriptSyncProblemViewModel>> ValidateSync(IReadOnlyList<ITranscriptLineViewModel> lines, IReadOnlyList<ITranscriptSegmentViewModel> segments);
}

/// <summary>
/// Type of GetTranscriptInfo's prompt parameter; IfNeeded is value 0 and the default there.
/// </summary>
public enum ShowUserPrompt { IfNeeded, Always, Never }
