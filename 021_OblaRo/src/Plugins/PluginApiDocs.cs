/*
 * Holds a fixed table of hover tips and reference rows for the script API, each keyed by a dotted
 * path such as "oblaro.case.get". The rows are built once into an array, then indexed into an
 * ordinal dictionary. Lookup rebuilds a key from a base expression and a member name, of the shape
 * PluginCompletionQuery.TryParse produces, and returns the text or null. All hands the reference
 * panel the array itself, in declaration order. Because the dictionary is built from the array in
 * a static initializer, the array must be initialized first.
 */
namespace OblaRo.Plugins;

/// <summary>One row of the editor's API reference.</summary>
/// <param name="IsArea">An area of the API rather than a single member.</param>
public sealed record PluginApiDoc(string Key, string Value, bool IsArea = false);

/// <summary>
/// The hover tips for the completion list's dotted paths — "oblaro.case.get",
/// "console" — and the editor's API reference panel, keyed by the same dotted
/// paths, with an <c>IsArea</c> flag marking an area of the API.
/// </summary>
public static class PluginApiDocs
{
    /// <summary>
    /// Builds a row for a single member; IsArea keeps its default of false.
    /// </summary>
    private static PluginApiDoc Member(string key, string value) => new(key, value);
    /// <summary>
    /// Builds a row flagged as an area. The flag is all that tells an area apart from a member, so
    /// the reference panel can group under it. Areas here include leaves that are themselves
    /// callable, such as "oblaro.progress" and "console", not just parents of other rows.
    /// </summary>
    private static PluginApiDoc Area(string key, string value) => new(key, value, IsArea: true);

    /// <summary>
    /// The row order here is the order All returns, and every key must be unique. ToDictionary
    /// below throws on a duplicate, which would fail the class's static initialization on first use
    /// rather than at the offending row. Keys are matched ordinally, so case and spelling must
    /// agree exactly with what the parser cuts from the editor text. Each parent path appears
    /// before its children, as in "oblaro", then "oblaro.case", then "oblaro.case.get".
    /// </summary>
    private static readonly PluginApiDoc[] Entries =
    [
        Area("oblaro", "The OblaRo extension API. Records are plain objects with id, barcode, name and mediaType; wherever a call takes a record, its id or its barcode does as well. Times are in seconds, dates are ISO strings. An area whose permission is not granted is absent."),
        Member("oblaro.apiVersion", "The API version, e.g. \"1.0\". Within a major version the API only grows."),
        Member("oblaro.permissions", "The permissions granted to this extension: 'case:read', 'media:read', 'output:write', 'ffmpeg:run'."),

        Area("oblaro.case", "The open case's records, read-only. Needs \"Read case data\". Every collection has the same verbs: all() lists, get(record) is one record or null, for<Parent>(record) lists a parent's."),
        Member("oblaro.case.info", "info(): { isOpen, name } for the open case."),
        Member("oblaro.case.get", "get(record): any record by id or barcode, in the shape its collection's get() gives — or null. Its mediaType says what it is, so a selection needs no branching to look up."),

        Member("oblaro.case.depositions", "Depositions (transcripts)."),
        Member("oblaro.case.depositions.all", "all(): every deposition, by barcode — { id, barcode, name, mediaType, deponent, date, friendlyDate, filename, segmentCount }. Cheap: no transcript file is opened."),
        Member("oblaro.case.depositions.get", "get(record): one deposition, with transcript: { lineCount, syncedLineCount, isSynced, linesPerPage, firstPage, lastPage } read from its transcript file."),

        Member("oblaro.case.segments", "Video segments: a deposition's, or an audio/video item's."),
        Member("oblaro.case.segments.get", "get(record): one segment — { id, barcode, name, mediaType, sourceId, sourceBarcode, depositionId, videoId, filename, hasVideo, fileExists, durationSeconds }."),
        Member("oblaro.case.segments.forDeposition", "forDeposition(deposition): its video segments, in order. A transcript line's videoId names one."),

        Member("oblaro.case.designations", "Designations: page-line ranges of a deposition."),
        Member("oblaro.case.designations.all", "all(): every designation in the case."),
        Member("oblaro.case.designations.get", "get(record): one designation — { id, barcode, name, mediaType, depositionId, depositionBarcode, segmentId, deponent, pageLineRange, firstPgLn, lastPgLn, startSeconds, stopSeconds, isStartTuned, isStopTuned, durationSeconds, highlighterId, scrollText, hideVideo, isReadOnly }. Tuned: the start (stop) time was set by hand in the Designation Editor; untuned times come from the transcript's sync."),
        Member("oblaro.case.designations.forDeposition", "forDeposition(deposition): the designations of one deposition."),
        Member("oblaro.case.designations.forScript", "forScript(script): the designations a designation list plays, in its order, each once."),

        Member("oblaro.case.scripts", "Scripts: designation lists, presentations and timelines."),
        Member("oblaro.case.scripts.all", "all(): every script — { id, barcode, name, mediaType ('DesignationScript' | 'MediaScript' | 'TimelineScript'), sceneCount }."),
        Member("oblaro.case.scripts.get", "get(record): one script."),

        Member("oblaro.case.scenes", "Scenes: the entries of a script, each showing a record."),
        Member("oblaro.case.scenes.get", "get(record): one scene — { id, barcode, name, mediaType, scriptId, scriptBarcode, scriptName, attachmentId, durationSeconds, designation } (designation: what a designation list's scene plays, else null)."),
        Member("oblaro.case.scenes.forScript", "forScript(script): the scenes of one script, in order."),
        Member("oblaro.case.scenes.forDeposition", "forDeposition(deposition): every scene, in any designation list, that plays one of the deposition's designations."),

        Member("oblaro.case.documents", "Documents."),
        Member("oblaro.case.documents.all", "all(): every document, by barcode — { id, barcode, name, mediaType, filename, pageCount, filePageCount, fileSize, isPdf, isAdmitted, admittedOn }."),
        Member("oblaro.case.documents.get", "get(record): one document."),

        Member("oblaro.case.pages", "Pages of documents."),
        Member("oblaro.case.pages.get", "get(record): one page — { id, barcode, name, mediaType, batesNumber, pageNumber, pageNumberInFile, documentId, documentBarcode, documentName, rotationDegrees, isAdmitted, admittedOn }."),
        Member("oblaro.case.pages.forDocument", "forDocument(document): the pages of one document, in order."),

        Member("oblaro.case.clips", "Clips: time ranges of an audio/video segment."),
        Member("oblaro.case.clips.all", "all(): every clip in the case."),
        Member("oblaro.case.clips.get", "get(record): one clip — { id, barcode, name, mediaType, segmentId, segmentBarcode, sourceId, sourceBarcode, filename, startSeconds, stopSeconds, durationSeconds }."),
        Member("oblaro.case.clips.forSegment", "forSegment(segment): the clips cut from one audio/video segment, in order."),

        Member("oblaro.case.highlighters", "Designation highlighters."),
        Member("oblaro.case.highlighters.all", "all(): the case's highlighters, in id order — { id, description, group ('defendant' | 'plaintiff' | 'overlap'), color, displayOrder }. A designation's highlighterId names one; counter-designations are the designations whose highlighter's description says so (there is no flag)."),

        Member("oblaro.case.missingMedia", "missingMedia(): the video segments whose file is not where the case expects it, as the Media Bar's summary lists missing media — { id, barcode, name, mediaType, sourceId, sourceBarcode, sourceName, depositionId, filename, expectedPath }. One disk probe per segment: call it once."),

        Member("oblaro.case.find", "find(query, options?): records whose barcode, name, deponent or file name contains query (case-insensitive), across depositions, documents, scripts, clips and designations — small hits { id, barcode, name, mediaType, deponent, filename }; take the full record with get. Options: mediaType to search one kind, limit (default 50)."),

        Area("oblaro.media", "The files behind the records, and what is read out of them. Needs \"Read case media files\". A record's file is its own (a document, a page, a segment) or the one it is cut from (a clip, a designation, an annotation)."),
        Member("oblaro.media.file", "file(record): what is known about its media file — { id, barcode, filename, exists, size, kind ('pdf' | 'image' | 'video' | 'audio' | 'other') }, plus pageCount for a PDF, width and height for a picture, and durationSeconds, width, height, framesPerSecond, hasVideo, hasAudio, videoCodec, audioCodec, audioChannels, format for audio and video."),
        Member("oblaro.media.bytes", "bytes(record): the whole media file as a Uint8Array (up to 100 MB)."),
        Member("oblaro.media.read", "read(record, offset, length): a chunk of the media file as a Uint8Array (up to 4 MB a call; empty past the end)."),
        Member("oblaro.media.transcript", "transcript(deposition): its transcript lines — { index, page, line, pgLn, prefix, text, videoId, videoStartSeconds, videoStopSeconds, isSynced, isEdited, isRedacted }."),
        Member("oblaro.media.transcriptLines", "transcriptLines(designation): the lines a designation covers, with its edits applied — the same shape as transcript(). A designation list's scene stands for the designation it plays."),

        Area("oblaro.imaging", "Pictures of records. Needs \"Read case media files\"."),
        Member("oblaro.imaging.render", "render(record, options?): a picture of a record as the viewer presents it — a page, an annotation with its markup, a scene as authored, a clip, designation or segment at the frame it starts on — as { bytes (a Uint8Array), width, height, format ('png' | 'jpeg') }. For a document, pass { page: n } for that page of its file. Options: height or width in pixels (or both, as a box to fit; default height 1080), or dpi for a PDF page; cropToContent (default true — false gives the whole canvas, transparent around the content); aspect, the canvas ('16:9' by default); format 'png' (default) or 'jpeg' with quality 1–100 (default 85) — use 'jpeg' for a picture going into a PDF: pdf-lib embeds a JPEG as it is but decodes a PNG in script, which spends the run's allocation budget. Audio has no picture."),

        Area("oblaro.ffmpeg", "The app's ffmpeg, over the case's media. Needs \"Run FFmpeg on media files\" and \"Write output files\"."),
        Member("oblaro.ffmpeg.run", "run(record, args, outputFilename): ffmpeg over a segment, clip or designation (a clip's or designation's time range is cut for you) into one file in the output folder; args are what follows '-i input' and may not name files of their own. outputFilename is a leaf name for that one file: no '%' sequence pattern (x-%03d.png), no playlist name (.m3u8, .mpd); a taken name is saved as 'name (2).ext', never overwritten. Returns { path, elapsedSeconds, log, command }."),

        Area("oblaro.output", "Files written into the case's reports folder (a report extension) or exports folder (an export extension). Needs \"Write output files\"."),
        Member("oblaro.output.save", "save(filename, bytes, open?): write bytes (e.g. a Uint8Array from pdf-lib); returns the saved path. open: also open it in its default app."),
        Member("oblaro.output.saveText", "saveText(filename, text, open?): write a text file; returns the saved path."),

        Area("oblaro.zip", "Zip archives, built in the host: how a .docx, .xlsx or .pptx is put together."),
        Member("oblaro.zip.create", "create(): a new archive — add(name, text | Uint8Array) an entry (chainable; pictures are stored, the rest deflated), toBytes() the finished zip as a Uint8Array."),

        Area("oblaro.lib", "Bundled script libraries."),
        Member("oblaro.lib.load", "load(name): load a bundled library into this session ('pdf-lib' → PDFLib, 'xlsx' → XLSX, 'papaparse' → Papa, 'dayjs' → dayjs)."),
        Member("oblaro.lib.available", "available(): the names of the bundled libraries."),

        Area("oblaro.base64", "Base64, done in the host: how a picture travels as text (a data URI in an HTML report)."),
        Member("oblaro.base64.encode", "encode(bytes): a Uint8Array as a base64 string."),
        Member("oblaro.base64.decode", "decode(text): a base64 string as a Uint8Array."),

        Area("oblaro.progress", "progress(fraction, message?): report how far along the run is, 0 to 1, with what it is doing."),
        Area("console", "Output to the run's console: log, info, warn, error.")
    ];

    /// <summary>
    /// Declared after Entries on purpose: static field initializers run in textual order, so
    /// placing this above Entries would pass null to ToDictionary and throw. Lookups are exact,
    /// with no prefix matching. Lookup("oblaro.case", "get") builds "oblaro.case.get" and finds its
    /// text. Lookup(null, "console") uses "console" alone. Lookup("oblaro.case", "de") finds no key
    /// and returns null, even though several keys start with "oblaro.case.de".
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> Docs =
        Entries.ToDictionary(static e => e.Key, static e => e.Value, StringComparer.Ordinal);

    /// <summary>The hover tip for a dotted path, or null when there is none.</summary>
    public static string? Lookup(string? baseExpression, string memberName) =>
        Docs.TryGetValue(baseExpression is null ? memberName : $"{baseExpression}.{memberName}", out var doc) ? doc : null;

    /// <summary>Every entry — the editor's API reference panel lists them (a member's nesting is recoverable from its dotted path).</summary>
    public static IReadOnlyList<PluginApiDoc> All => Entries;
}
