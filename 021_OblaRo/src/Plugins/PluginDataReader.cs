using System.Text.Json;
using Autofac;
using OblaRo.Collections;
using OblaRo.Data;
using OblaRo.Extensions;
using OblaRo.Media;
using OblaRo.Models;
using OblaRo.Services;

namespace OblaRo.Plugins;

using JsonSerializer = System.Text.Json.JsonSerializer;

/// <summary>Open-case read access for sidecar plugins.</summary>
/// <remarks>
/// <para>The one <see cref="IPluginDataReader"/> implementation - registered as a singleton, where
/// the concrete type satisfies the interface:
/// </para>
/// <list type="bullet">
///   <item><description>the projection reads each request against the case open <i>now</i></description></item>
/// </list>
/// <para>Every <c>*Json</c> method returns a UTF-8 JSON string: the host answers a request off its
/// thread-pool exchange thread, which has no synchronisation context, so it blocks on these methods rather than
/// awaiting them - see <see cref="IPluginDataReader"/>.
/// </para>
/// </remarks>
[ServiceRegistration(CreationPolicy.Singleton, typeof(IPluginDataReader))]
public class PluginDataReader : IPluginDataReader
{
    /// <summary>
    /// Member names are serialised camelCase, so the anonymous types' members are the API docs' keys.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNamingPolicy = JsonNamingPolicy.CamelCase };

    /// <summary>
    /// The position in this array sets the group order in ScriptsJson.
    /// </summary>
    private static readonly MediaType[] ScriptTypes = [MediaType.DesignationScript, MediaType.MediaScript, MediaType.TimelineScript];

    /// <summary>
    /// This list is both the set of types find accepts and the order in which results are gathered.
    /// The last entry must stay Designation, because the default arm of the switch in FindJson
    /// reads designations.
    /// </summary>
    private static readonly IReadOnlyList<MediaType> FindTypes =
    [
        MediaType.Deposition, MediaType.Document, MediaType.DesignationScript, MediaType.MediaScript,
        MediaType.TimelineScript, MediaType.Clip, MediaType.Designation
    ];

    private readonly ICaseProvider _caseProvider;

    public PluginDataReader(ICaseProvider caseProvider) => _caseProvider = caseProvider;

    /// <summary>
    /// The open case's identity: whether a case is open, and its name.
    /// </summary>
    /// <returns>A UTF-8 JSON string - <c>{"isOpen": bool, "name": string|null}</c>.</returns>
    public string CaseInfoJson()
    {
        // When no case is open this returns a JSON answer rather than throwing. It is the one
        // method that does not go through Query, so plugins can probe for an open case safely.
        if (!_caseProvider.TryHold(out ICaseContext? heldCase))
        {
            // The explicit string? cast gives the anonymous type a nullable string member, so
            // name serialises as JSON null.
            return JsonSerializer.Serialize(new { isOpen = false, name = (string?)null }, JsonOptions);
        }
        using ICaseContext caseContext = heldCase;
        return JsonSerializer.Serialize(new { isOpen = true, name = caseContext.CaseName }, JsonOptions);
    }

    /// <summary>Case record: any case record, by Iris id or system barcode.</summary>
    /// <param name="idOrBarcode">The Iris id (an INT64) or the system barcode - the two /record members.</param>
    /// <returns>A UTF-8 JSON string - the id/barcode/name/media_type record plus the type's own facts, or <c>null</c> when absent.</returns>
    public string RecordJson(string idOrBarcode) => One(async repo =>
        (await PluginRecordResolver.Find(repo, idOrBarcode)) switch
        {
            null => null,
            Deposition depo => ToDepositionDto(depo, withTranscript: true),
            ISegmentRecord segment => ToSegmentDto(segment),
            Designation designation => ToDesignationDto(designation),
            IScriptRecord script => ToScriptDto(script),
            ISceneRecord scene => await ToSceneDto(repo, scene),
            Document document => ToDocumentDto(document),
            Page page => await ToPageDto(repo, page),
            Clip clip => ToClipDto(clip),
            var other => (object?)ToRecordDto(other)
        });

    /// <summary>Case depositions, ordered by barcode.</summary>
    /// <returns>A UTF-8 JSON string - the deposition list array, one record DTO each.</returns>
    public string DepositionsJson() => Many(async repo =>
    {
        RecordRange requestedRecords = new(new MediaTypeInFilter(MediaType.Deposition))
            {
                Order = RecordOrder.ByL1Barcode(isDescending: true)
            };
        IReadOnlyArray<Deposition> depositions = await repo.Select<Deposition>(requestedRecords);
        // Their transcripts (deponent, date) are associated records, read with them only on request.
        await repo.LoadAssociatedRecords(depositions);
        return depositions.Select(d => ToDepositionDto(d, withTranscript: false));
    });

    /// <summary>Deposition record: a deposition, by Iris id or system barcode.</summary>
    /// <param name="idOrBarcode">The Iris id (an INT64) or the system barcode - the two /record members.</param>
    /// <returns>A UTF-8 JSON string - the deposition record with its transcript, or <c>null</c> when absent.</returns>
    public string DepositionJson(string idOrBarcode) => One(async repo =>
        (await PluginRecordResolver.Find<Deposition>(repo, idOrBarcode)) is { } depo ? ToDepositionDto(depo, withTranscript: true) : null);

    private static object ToDepositionDto(Deposition d, bool withTranscript) => new
    {
        id = PluginRecordResolver.IdOf(d), d.Barcode, d.Name, mediaType = d.MediaType.ToString(),
        deponent = d.Transcript?.Deponent,
        date = d.Transcript?.Date,
        friendlyDate = d.Transcript is null ? null : d.Transcript.Date.ToTranscriptDateTimeString(false),
        filename = d.Filename,
        segmentCount = d.ChildCount,
        transcript = withTranscript ? ToTranscriptDto(d) : null,
    };

    /// <summary>A deposition's transcript facts: line counts, sync state, lines per page and page range.</summary>
    /// <param name="d">The deposition whose transcript to describe.</param>
    /// <returns>The transcript projected as a JSON-serialisable object.</returns>
    private static object ToTranscriptDto(Deposition d)
    {
        PageLineRange? range = d.Transcript?.PageLineRange;
        d.TryGetTranscriptLines(out IReadOnlyArray<TranscriptLine> lines);
        // The count is taken even when TryGetTranscriptLines fails, so lines is assumed to be an
        // empty array in that case. isSynced is true when at least one line is synced.
        int syncedLineCount = lines.Count(l => l.IsSynced);
        return new
            {
                lineCount = lines.Count,
                syncedLineCount = syncedLineCount,
                isSynced = syncedLineCount > 0,
                linesPerPage = d.Transcript?.LinesPerPage,
                firstPage = range?.Begin.Page,
                lastPage = range?.End.Page,
            };
    }

    /// <summary>Segment record: an A/V segment or a deposition segment.</summary>
    /// <param name="idOrBarcode">The Iris id (an INT64) or the system barcode - the two /record members.</param>
    /// <returns>A UTF-8 JSON string - the segment record, or <c>null</c> when absent or not a segment.</returns>
    public string SegmentJson(string idOrBarcode) => One(async repo =>
        (await PluginRecordResolver.Find<ISegmentRecord>(repo, idOrBarcode)) is { } segment ? ToSegmentDto(segment) : null);

    /// <summary>Segments of a deposition, in barcode order.</summary>
    /// <param name="idOrBarcode">The Iris id (an INT64) or the system barcode - the two /record members.</param>
    /// <returns>A UTF-8 JSON string - the segment list array; throws when the deposition is unknown.</returns>
    public string SegmentsForDepositionJson(string idOrBarcode) => Many(async repo =>
    {
        Deposition deposition = await PluginRecordResolver.Require<Deposition>(repo, idOrBarcode, "deposition");
        return (await deposition.GetChildren(repo))
            .OrderBy(s => s.BarcodeId).Select(s => ToSegmentDto(s, source: deposition));
    });

    private static object ToSegmentDto(ISegmentRecord s, IMediaRecord? source = null)
    {
        // Falls back to the segment's own loaded parent when the caller supplies none. The cast
        // assumes every segment record also implements IL2Media.
        source ??= ((IL2Media)s).Parent; // the record's own load parent - no repository read
        // When no parent record is loaded, sourceId still comes from the parent part of the
        // segment's database id, so it is not null just because the graph is unhydrated.
        string? sourceId = source is null ? PluginRecordResolver.IdOf(s.DatabaseId.Parent) : PluginRecordResolver.IdOf(source);
        bool isDeposition = s is DepositionSegment;
        return new
            {
                id = PluginRecordResolver.IdOf(s), s.Barcode, s.Name, mediaType = s.MediaType.ToString(),
                sourceId = sourceId,
                sourceBarcode = source?.Barcode,
                depositionId = isDeposition ? sourceId : null,
                videoId = s.BarcodeId,
                filename = s.Filename,
                hasVideo = !string.Equals(s.Filename, Constants.FilenameNoSync, StringComparison.OrdinalIgnoreCase),
                fileExists = s.TryFindExistingMediaPath(out _),
                durationSeconds = s.Duration.TotalSeconds,
            };
    }

    /// <summary>Case designations, ordered by barcode; the invisible "none" entry is never stored.</summary>
    /// <returns>A UTF-8 JSON string - the designation list array, one record DTO each.</returns>
    public string DesignationsJson() => Many(async repo =>
        (await SelectDesignations(repo)).Select(ToDesignationDto));

    /// <summary>Designation record: a designation, by Iris id or system barcode.</summary>
    /// <param name="idOrBarcode">The Iris id (an INT64) or the system barcode - the two /record members.</param>
    /// <returns>A UTF-8 JSON string - the designation record, or <c>null</c> when absent.</returns>
    public string DesignationJson(string idOrBarcode) => One(async repo =>
        (await PluginRecordResolver.Find<Designation>(repo, idOrBarcode)) is { } designation ? ToDesignationDto(designation) : null);

    /// <summary>A deposition's designations.</summary>
    /// <param name="idOrBarcode">The Iris id (an INT64) or the system barcode - the two /record members.</param>
    /// <returns>A UTF-8 JSON string - the designation list array; throws when the deposition is unknown.</returns>
    public string DesignationsForDepositionJson(string idOrBarcode) => Many(async repo =>
        (await SelectDesignations(repo, await PluginRecordResolver.Require<Deposition>(repo, idOrBarcode, "deposition"))).Select(ToDesignationDto));

    /// <summary>A designation list script's designations, in scene barcode order (ascending), each once.</summary>
    /// <param name="idOrBarcode">The Iris id (an INT64) or the system barcode - the two /record members.</param>
    /// <returns>A UTF-8 JSON string - the designation list array; throws when the script is unknown.</returns>
    public string DesignationsForScriptJson(string idOrBarcode) => Many(async repo =>
    (await (await PluginRecordResolver.Require<DesignationScript>(repo, idOrBarcode, "designation list")).GetChildren(repo))
        .OrderBy(s => s.BarcodeId)
        .Select(s => s.Attachment as Designation)
        .WhereNotNull()
        .DistinctBy(d => d.DatabaseId)
        .Select(ToDesignationDto));

    /// <summary>All designations across depositions, or just one deposition's.</summary>
    /// <returns>The designations to project.</returns>
    private static async Task<IEnumerable<Designation>> SelectDesignations(IRepositoryReadContext repo, Deposition? deposition = null)
    {
        IReadOnlyArray<Designation> designations = await repo.Select<Designation>(new RecordRange(new MediaTypeInFilter(MediaType.Designation)));
        return deposition is null
            ? designations
            : designations.Where(d => d.Parent?.Parent is { } parentDeposition && parentDeposition.DatabaseId.Equals(deposition.DatabaseId));
    }

    internal static object ToDesignationDto(Designation d)
    {
        DepositionSegment? segment = d.Parent;
        Deposition? deposition = segment?.Parent;
        // A limit that is not a Limit instance leaves every limit-derived field null.
        Limit? limit = d.Limit as Limit;
        return new
            {
                id = PluginRecordResolver.IdOf(d), d.Barcode, d.Name, mediaType = d.MediaType.ToString(),
                depositionId = deposition is null ? null : PluginRecordResolver.IdOf(deposition),
                depositionBarcode = deposition?.Barcode,
                segmentId = segment is null ? PluginRecordResolver.IdOf(d.DatabaseId.Parent) : PluginRecordResolver.IdOf(segment),
                deponent = deposition?.Transcript?.Deponent,
                pageLineRange = limit?.PageLineRange.ToString(),
                firstPgLn = limit?.FirstPgLn,
                lastPgLn = limit?.LastPgLn,
                startSeconds = limit?.Start,
                stopSeconds = limit?.Stop,
                isStartTuned = limit?.IsStartTuned,
                isStopTuned = limit?.IsStopTuned,
                durationSeconds = d.Duration.TotalSeconds,
                highlighterId = limit?.HighlighterId,
                scrollText = d.Attributes?.ScrollText,
                hideVideo = d.Attributes?.HideVideo,
                isReadOnly = d.Attributes?.IsReadOnly,
            };
    }

    /// <summary>Case scripts: designation lists, media scripts and timelines, by barcode.</summary>
    /// <returns>A UTF-8 JSON string - the script list array, one record DTO each.</returns>
    public string ScriptsJson() => Many(async repo =>
    {
        List<IScriptRecord> scripts = [];
        scripts.AddRange(await repo.Select<DesignationScript>(new RecordRange(new MediaTypeInFilter(MediaType.DesignationScript))));
        scripts.AddRange(await repo.Select<MediaScript>(new RecordRange(new MediaTypeInFilter(MediaType.MediaScript))));
        scripts.AddRange(await repo.Select<TimelineScript>(new RecordRange(new MediaTypeInFilter(MediaType.TimelineScript))));
        // Designation lists first (SP's order), then media scripts, then timelines; each group by barcode
        return scripts
            .OrderBy(s => Array.IndexOf(ScriptTypes, s.MediaType))
            .ThenBy(s => s.Barcode, StringComparer.OrdinalIgnoreCase)
            .Select(ToScriptDto);
    });

    /// <summary>Script record: a designation list, media script or timeline, by Iris id or system barcode.</summary>
    /// <param name="idOrBarcode">The Iris id (an INT64) or the system barcode - the two /record members.</param>
    /// <returns>A UTF-8 JSON string - the <c>sceneCount</c> record, or <c>null</c> when absent or not a script.</returns>
    public string ScriptJson(string idOrBarcode) => One(async repo =>
        (await PluginRecordResolver.Find<IScriptRecord>(repo, idOrBarcode)) is { } script ? ToScriptDto(script) : null);

    private static object ToScriptDto(IScriptRecord s) => new
    {
        id = PluginRecordResolver.IdOf(s), s.Barcode, s.Name, mediaType = s.MediaType.ToString(),
        sceneCount = s.ChildCount,
    };

    /// <summary>Scene record: a designation list or media script scene, by Iris id or system barcode.</summary>
    /// <param name="idOrBarcode">The Iris id (an INT64) or the system barcode - the two /record members.</param>
    /// <returns>A UTF-8 JSON string - the scene record, or <c>null</c> when absent or not a scene.</returns>
    public string SceneJson(string idOrBarcode) => One(async repo =>
        (await PluginRecordResolver.Find<ISceneRecord>(repo, idOrBarcode)) is { } scene ? await ToSceneDto(repo, scene) : null);

    /// <summary>Scenes of a script, in barcode order.</summary>
    /// <param name="idOrBarcode">The Iris id (an INT64) or the system barcode - the two /record members.</param>
    /// <returns>A UTF-8 JSON string - the scene list array; throws when the script is unknown.</returns>
    public string ScenesForScriptJson(string idOrBarcode) => Many(async repo =>
    {
        IScriptRecord script = await PluginRecordResolver.Require<IScriptRecord>(repo, idOrBarcode, "script");
        // A designation list scene's duration is its designation's
        if (script is DesignationScript designationScript)
        {
            // Designation list scenes carry their designation as the attachment, which is passed
            // on so the scene DTO takes its duration and details. Other scripts go through
            // GetScenes with no designation.
            return (await designationScript.GetChildren(repo))
                .OrderBy(s => s.BarcodeId)
                .Select(s => ToSceneDto(s, designationScript, s.Attachment as Designation));
        }
        return (await script.GetScenes(repo)).OrderBy(s => s.BarcodeId).Select(s => ToSceneDto(s, script, null));
    });

    /// <summary>A deposition's scenes across all scripts, in script-barcode-then-scene-barcode order - SP's order.</summary>
    /// <param name="idOrBarcode">The Iris id (an INT64) or the system barcode - the two /record members.</param>
    /// <returns>A UTF-8 JSON string - the scene list array; throws when the deposition is unknown.</returns>
    public string ScenesForDepositionJson(string idOrBarcode) => Many(async repo =>
    {
        Deposition deposition = await PluginRecordResolver.Require<Deposition>(repo, idOrBarcode, "deposition");
        Dictionary<DatabaseId, Designation> designations = (await SelectDesignations(repo, deposition)).ToDictionary(d => d.DatabaseId);
        // A deposition with no designations returns an empty array early. This skips the
        // attachment search with an empty key list and the designation-list read.
        if (designations.Count == 0)
        {
            return Array.Empty<object>();
        }
        // One batch lookup of every record attached to any of the deposition's designations
        // replaces a per-designation read.
        IReadOnlyArray<IRecordWithAttachment> linked = await repo.FindRecordsHavingAttachment(designations.Keys.ToList(), false);
        // The attachment search can return other record kinds, and scenes whose attachment is not
        // in this deposition's set. Both filters keep only designation-list scenes that point at
        // one of the keys, so the dictionary index further down cannot miss.
        List<DesignationScene> scenes = linked.OfType<DesignationScene>().Where(s => designations.ContainsKey(s.AttachmentDatabaseId)).ToList();
        // Resolve each scene's script from one batch read of all designation lists when its parent is unset,
        // with the primary-key ancestor as the lookup key
        IReadOnlyArray<DesignationScript> designationLists = await repo.Select<DesignationScript>(new RecordRange(new MediaTypeInFilter(MediaType.DesignationScript)));
        // Designation lists are keyed by their own primary key. A scene's first ancestor primary
        // key is matched against that key when its loaded parent is null.
        Dictionary<int, DesignationScript> designationListsById = designationLists.ToDictionary(s => s.DatabaseId.PrimaryKey);
        // Sort is by script barcode, case-insensitive, then by scene barcode id. A scene whose
        // script cannot be resolved has a null barcode, and the string comparer sorts null ahead
        // of any other value.
        return scenes
            .Select(s => (Scene: s, Script: s.Parent ?? designationListsById.GetValueOrDefault(s.DatabaseId.AncestorPrimaryKeys.First())))
            .OrderBy(x => x.Script?.Barcode, StringComparer.OrdinalIgnoreCase).ThenBy(x => x.Scene.BarcodeId)
            .Select(x => ToSceneDto(x.Scene, x.Script, designations[x.Scene.AttachmentDatabaseId]));
    });

    private static async Task<object> ToSceneDto(IRepositoryReadContext repo, ISceneRecord scene)
    {
        // A designation list scene's attachment is its designation - read it when it is not loaded;
        // a timestamp scene (media script) has none.
        Designation? designation = scene.Attachment as Designation;
        // Only designation scenes with a non-empty attachment id trigger an extra repository read.
        // Timestamp scenes and scenes with no attachment fall through with a null designation, and
        // their duration comes from DurationOf.
        if (designation is null && scene is DesignationScene && !scene.AttachmentDatabaseId.IsEmpty)
        {
            designation = await PluginRecordResolver.Find<Designation>(repo, PluginRecordResolver.IdOf(scene.AttachmentDatabaseId));
        }
        return ToSceneDto(scene, scene.Parent, designation);
    }

    /// <summary>
    /// When a designation is known, its duration wins over the scene's own. scriptId falls back to
    /// the scene's database-id parent when no script record is loaded.
    /// </summary>
    private static object ToSceneDto(ISceneRecord scene, IScriptRecord? script, Designation? designation) => new
    {
        id = PluginRecordResolver.IdOf(scene), scene.Barcode, scene.Name, mediaType = scene.MediaType.ToString(),
        scriptId = script is null ? PluginRecordResolver.IdOf(scene.DatabaseId.Parent) : PluginRecordResolver.IdOf(script),
        scriptBarcode = script?.Barcode,
        scriptName = script?.Name,
        attachmentId = PluginRecordResolver.IdOf(scene.AttachmentDatabaseId),
        durationSeconds = designation is not null ? designation.Duration.TotalSeconds : DurationOf(scene),
        designation = designation is null ? null : ToDesignationDto(designation),
    };

    /// <summary>A scene's duration in seconds, used when no designation is loaded.</summary>
    /// <param name="scene">The scene whose duration to read.</param>
    /// <returns>The duration in seconds, or 0 when it cannot be read.</returns>
    private static double DurationOf(ISceneRecord scene)
    {
        // Reading a scene's duration can throw when its media attachment is absent. Any exception
        // becomes 0 seconds, so one unplayable scene does not fail a whole list.
        try
        {
            return scene.Duration.TotalSeconds;
        }
        catch (Exception)
        {
            return 0.0; // media attachment absent - an unplayable scene, SP serves 0 too
        }
    }

    /// <summary>Case documents, ordered by barcode.</summary>
    /// <returns>A UTF-8 JSON string - the document list array, one record DTO each.</returns>
    public string DocumentsJson() => Many(async repo =>
    {
        RecordRange requestedRecords = new(new MediaTypeInFilter(MediaType.Document))
        {
            Order = RecordOrder.ByL1Barcode(isDescending: true)
        };
        return (await repo.Select<Document>(requestedRecords))
            .Select(ToDocumentDto);
    });

    /// <summary>Document record: a document, by Iris id or system barcode.</summary>
    /// <param name="idOrBarcode">The Iris id (an INT64) or the system barcode - the two /record members.</param>
    /// <returns>A UTF-8 JSON string - the document record, or <c>null</c> when absent.</returns>
    public string DocumentJson(string idOrBarcode) => One(async repo =>
        (await PluginRecordResolver.Find<Document>(repo, idOrBarcode)) is { } document ? ToDocumentDto(document) : null);

    private static object ToDocumentDto(Document d) => new
    {
        id = PluginRecordResolver.IdOf(d), d.Barcode, d.Name, mediaType = d.MediaType.ToString(),
        filename = d.Filename,
        pageCount = d.ChildCount,
        filePageCount = d.Attributes?.FilePageCount,
        fileSize = d.Attributes?.FileSize,
        isPdf = d.IsPdf,
        isAdmitted = d.IsAdmitted,
        admittedOn = d.AdmittedOn,
    };

    /// <summary>Page record: a document page, by Iris id or system barcode.</summary>
    /// <param name="idOrBarcode">The Iris id (an INT64) or the system barcode - the two /record members.</param>
    /// <returns>A UTF-8 JSON string - the page record, or <c>null</c> when absent or not a page.</returns>
    public string PageJson(string idOrBarcode) => One(async repo =>
        (await PluginRecordResolver.Find<Page>(repo, idOrBarcode)) is { } page ? await ToPageDto(repo, page) : null);

    /// <summary>Pages of a document, in barcode order with their 1-based document page numbers.</summary>
    /// <param name="idOrBarcode">The Iris id (an INT64) or the system barcode - the two /record members.</param>
    /// <returns>A UTF-8 JSON string - the page list array; throws when the document is unknown.</returns>
    public string PagesForDocumentJson(string idOrBarcode) => Many(async repo =>
    {
        Document document = await PluginRecordResolver.Require<Document>(repo, idOrBarcode, "document");
        // The Select index is 0-based, so i + 1 yields 1-based page numbers matching what
        // ToPageDto computes for a single page.
        return (await document.GetChildren(repo))
            .OrderBy(p => p.BarcodeId).Select((p, i) => ToPageDto(p, document, i + 1));
    });

    /// <summary>
    /// A page's DTO - the document page number is its 1-based index among the document's pages in barcode order,
    /// recovered with one GetChildren read (the record carries no such number).
    /// </summary>
    /// <param name="repo">The case read context used to list the document's pages.</param>
    /// <param name="page">The page to project.</param>
    /// <returns>The page projected as a JSON-serialisable object.</returns>
    private static async Task<object> ToPageDto(IRepositoryReadContext repo, Page page)
    {
        Document? document = page.Parent;
        int documentPageNumber = 0;
        if (document is not null)
        {
            // The page number is recomputed from the parent's children in barcode order. Example:
            // pages with barcode ids 3, 7 and 9 give page 7 the number 2. A page not found among
            // its parent's children gives FindIndex -1 plus 1, which is 0. That is the same value
            // used when there is no parent.
            documentPageNumber = (await document.GetChildren(repo))
                .OrderBy(p => p.BarcodeId).ToList()
                .FindIndex(p => p.DatabaseId.Equals(page.DatabaseId)) + 1;
        }
        return ToPageDto(page, document, documentPageNumber);
    }

    private static object ToPageDto(Page p, Document? document, int pageNumber) => new
    {
        id = PluginRecordResolver.IdOf(p), p.Barcode, p.Name, mediaType = p.MediaType.ToString(),
        batesNumber = string.IsNullOrEmpty(p.BatesNumber) ? null : p.BatesNumber,
        pageNumber = pageNumber,
        pageNumberInFile = p.GetPageNumberInFile(),
        documentId = document is not null ? PluginRecordResolver.IdOf(document) : PluginRecordResolver.IdOf(p.DatabaseId.Parent),
        documentBarcode = document?.Barcode,
        documentName = document?.Name,
        rotationDegrees = p.Attributes?.RotationDegrees ?? 0.0f,
        isAdmitted = p.IsAdmitted,
        admittedOn = p.AdmittedOn,
    };

    /// <summary>Case clips.</summary>
    /// <returns>A UTF-8 JSON string - the clip list array, one record DTO each.</returns>
    public string ClipsJson() => Many(async repo =>
    {
        RecordRange requestedRecords = new(new MediaTypeInFilter(MediaType.Clip));
        return (await repo.Select<Clip>(requestedRecords))
            .Select(ToClipDto);
    });

    /// <summary>Clip record: a clip, by Iris id or system barcode.</summary>
    /// <param name="idOrBarcode">The Iris id (an INT64) or the system barcode - the two /record members.</param>
    /// <returns>A UTF-8 JSON string - the clip record, or <c>null</c> when absent.</returns>
    public string ClipJson(string idOrBarcode) => One(async repo =>
        (await PluginRecordResolver.Find<Clip>(repo, idOrBarcode)) is { } clip ? ToClipDto(clip) : null);

    /// <summary>Clips of an audiovisual segment, in barcode order.</summary>
    /// <param name="idOrBarcode">The Iris id (an INT64) or the system barcode - the two /record members.</param>
    /// <returns>A UTF-8 JSON string - the clip list array; throws when the segment is unknown.</returns>
    public string ClipsForSegmentJson(string idOrBarcode) => Many(async repo =>
    {
        AudiovisualSegment segment = await PluginRecordResolver.Require<AudiovisualSegment>(repo, idOrBarcode, "audiovisual segment");
        return (await segment.GetChildren(repo))
            .OrderBy(c => c.BarcodeId).Select(c => ToClipDto(c, segment));
    });

    private static object ToClipDto(Clip c) => ToClipDto(c, c.Parent);

    private static object ToClipDto(Clip c, AudiovisualSegment? segment)
    {
        // The audiovisual is the segment's parent. With no loaded segment, the audiovisual fields
        // are null while segmentId still comes from the clip's database id.
        Audiovisual? audiovisual = segment?.Parent; // Both parents off the hydrated graph, no repository read
        return new
            {
                id = PluginRecordResolver.IdOf(c), c.Barcode, c.Name, mediaType = c.MediaType.ToString(),
                segmentId = segment is not null ? PluginRecordResolver.IdOf(segment) : PluginRecordResolver.IdOf(c.DatabaseId.Parent),
                segmentBarcode = segment?.Barcode,
                sourceId = audiovisual is not null ? PluginRecordResolver.IdOf(audiovisual) : null,
                sourceBarcode = audiovisual?.Barcode,
                filename = segment?.Filename,
                startSeconds = c.Limit?.Start,
                stopSeconds = c.Limit?.Stop,
                durationSeconds = c.Duration.TotalSeconds,
            };
    }

    /// <summary>Case highlighters, ordered by id.</summary>
    /// <returns>A UTF-8 JSON string - the highlighter list array.</returns>
    public string HighlightersJson() => Many(async repo =>
        (await repo.Select<Highlighter>(null)) // the case-wide read yields every highlighter
        .OrderBy(h => h.Id).Select(h => new
        {
            h.Id, h.Description, group = h.Group.ToString().ToLowerInvariant(),
            color = h.Color.ToString(), h.DisplayOrder,
        }));

    /// <summary>Case segments with transcript sync but no media file found, ordered by barcode.</summary>
    /// <returns>A UTF-8 JSON string - the missing-media record DTOs.</returns>
    public string MissingMediaJson() => Many(async repo =>
    {
        List<ISegmentRecord> segments = [];
        segments.AddRange(await repo.Select<DepositionSegment>(new RecordRange(new MediaTypeInFilter(MediaType.DepositionSegment))));
        segments.AddRange(await repo.Select<AudiovisualSegment>(new RecordRange(new MediaTypeInFilter(MediaType.AudiovisualSegment))));
        return segments
            .Where(s => MediaRecord.IsTranscriptSynched(s.Filename) && !s.TryFindExistingMediaPath(out _))
            .OrderBy(s => s.Barcode, StringComparer.OrdinalIgnoreCase).Select(ToMissingMediaDto);
    });

    private static object ToMissingMediaDto(ISegmentRecord s)
    {
        // This is the same parent fallback as the segment DTO, so sourceId comes from the
        // database id when no parent is loaded.
        IMediaRecord? parent = ((IL2Media)s).Parent; // the record's own load parent - no repository read
        string parentId = parent is null ? PluginRecordResolver.IdOf(s.DatabaseId.Parent) : PluginRecordResolver.IdOf(parent);
        return new
        {
            id = PluginRecordResolver.IdOf(s), s.Barcode, s.Name, mediaType = s.MediaType.ToString(),
            sourceId = parentId,
            sourceBarcode = parent?.Barcode,
            sourceName = parent?.Name,
            depositionId = s is DepositionSegment ? parentId : null,
            filename = s.Filename,
            expectedPath = s.GetAbsoluteFilePath(),
        };
    }

    /// <summary>
    /// Case-wide name search across depositions, documents, designation lists, media scripts, timelines, clips and
    /// designations - SP's list order; a record matches when its barcode, name, deponent or filename contains the query.
    /// </summary>
    /// <param name="query">The user query.</param>
    /// <param name="mediaType">The optional media-type restriction; <c>null</c> searches all types.</param>
    /// <param name="limit">The maximum number of hits to return.</param>
    /// <returns>A UTF-8 JSON string - the record DTOs of every match.</returns>
    public string FindJson(string query, string? mediaType, int limit) => Many(async repo =>
    {
        // A null or blank query returns an empty list without reading any records.
        string needle = (query ?? "").Trim();
        if (needle.Length == 0)
        {
            return [];
        }
        MediaType? only = null;
        if (!string.IsNullOrWhiteSpace(mediaType))
        {
            // Type names are parsed case-insensitively. A valid MediaType that find does not
            // search is rejected the same way as an unknown name.
            if (!Enum.TryParse<MediaType>(mediaType, ignoreCase: true, out MediaType parsedType) || !FindTypes.Contains(parsedType))
            {
                throw new ArgumentException($"find searches {string.Join(", ", FindTypes)}; '{mediaType}' is not one of them.");
            }
            only = parsedType;
        }
        List<object> hits = [];
        foreach (MediaType type in FindTypes) // SP family order (project spec 3.3)
        {
            if (only.HasValue && only != type)
            {
                continue;
            }
            RecordRange typeOnly = new(new MediaTypeInFilter(type));
            IEnumerable<IMediaRecord> records = type switch
            {
                MediaType.Deposition => await repo.Select<Deposition>(typeOnly),
                MediaType.Document => await repo.Select<Document>(typeOnly),
                MediaType.DesignationScript => await repo.Select<DesignationScript>(typeOnly),
                MediaType.MediaScript => await repo.Select<MediaScript>(typeOnly),
                MediaType.TimelineScript => await repo.Select<TimelineScript>(typeOnly),
                MediaType.Clip => await repo.Select<Clip>(typeOnly),
                _ => await repo.Select<Designation>(typeOnly)
            };
            foreach (IMediaRecord record in records)
            {
                // Only depositions and designations supply a deponent. A designation's deponent
                // comes through its segment's deposition and is null if any link is unloaded.
                string? deponent = record switch
                {
                    Deposition depo => depo.Transcript?.Deponent,
                    Designation designation => designation.Parent?.Parent?.Transcript?.Deponent,
                    _ => null
                };
                string? filename = (record as IRecordWithFile)?.Filename;
                if (Contains(record.Barcode, needle) || Contains(record.Name, needle)
                    || Contains(deponent, needle) || Contains(filename, needle))
                {
                    hits.Add(new { id = PluginRecordResolver.IdOf(record), record.Barcode, record.Name,
                        mediaType = record.MediaType.ToString(), deponent, filename });
                    // The limit is checked after each hit is added, so a limit of 0 or less still
                    // returns one hit. Results stop at the first limit hits in family order, not
                    // the best matches.
                    if (hits.Count >= limit)
                    {
                        return hits;
                    }
                }
            }
        }
        return hits;
    });

    private static bool Contains(string? text, string needle)
        => text?.Contains(needle, StringComparison.OrdinalIgnoreCase) == true;

    private static object ToRecordDto(IMediaRecord record) => new
    {
        id = PluginRecordResolver.IdOf(record), record.Barcode, record.Name, mediaType = record.MediaType.ToString(),
        parent_id = PluginRecordResolver.IdOf(record.DatabaseId.Parent),
    };

    /// <summary>Runs <paramref name="query"/> to a JSON array, for the read endpoints that return a list.</summary>
    /// <param name="query">The case query to serialise.</param>
    /// <returns>A UTF-8 JSON string of the materialised array.</returns>
    private string Many(Func<IRepositoryReadContext, Task<IEnumerable<object>>> query)
        => Query(async repo => (await query(repo)).ToArray());

    /// <summary>
    /// Runs <paramref name="query"/> to one JSON object (or JSON null) - a /record. A runner thread like
    /// /find: random reads are fine in plugin runners because the serving thread never holds their tasks.
    /// </summary>
    /// <param name="query">The case query to serialise.</param>
    /// <returns>A UTF-8 JSON string of the object, or <c>null</c> serialised.</returns>
    private string One(Func<IRepositoryReadContext, Task<object?>> query) => Query(query);

    /// <summary>
    /// Holds the open case for one synchronous case read and serialises its (run-on-the-pool) projection to
    /// UTF-8 JSON. The STP request thread blocks here rather than awaiting - see the class remarks.
    /// </summary>
    /// <param name="query">The case query to hold the open case for and serialise.</param>
    /// <returns>A UTF-8 JSON string of the projection.</returns>
    private string Query(Func<IRepositoryReadContext, Task<object?>> query)
    {
        // Each request takes its own hold on the open case, so a case closed between requests
        // gives this exception rather than a stale read. The hold is released by the using block
        // only after the pool task has finished, so the repository never outlives the case it was
        // opened on.
        if (!_caseProvider.TryHold(out ICaseContext? caseContext))
        {
            throw new InvalidOperationException("No case is open.");
        }
        using (caseContext)
        {
            // A runner thread, NOT the request thread: the request thread has no SynchronizationContext, so the
            // case read and its projection run on the pool while the request thread blocks on the result.
            return Task.Run(async () =>
            {
                // The read context is opened inside the pool task and disposed in the finally
                // below. Every projection, including lazy LINQ chains from Many, is therefore
                // serialised before the context goes away.
                IRepositoryReadContext repo = await caseContext.Repository.OpenRead(RepositoryOpenOptions.Speculative);
                try
                {
                    // Serialisation happens inside the try, while repo is still open. Deferred
                    // Select chains returned by a query are enumerated here, so moving the
                    // Serialize call after the finally would read through a disposed context.
                    return JsonSerializer.Serialize(await query(repo), JsonOptions);
                }
                finally
                {
                    repo?.Dispose();
                }
            }).GetAwaiter().GetResult();
        }
    }
}
