using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.Json;

namespace OblaRo.Plugins.Remote;

using JsonSerializer = System.Text.Json.JsonSerializer;

/// <summary>
/// The tools a plugin offers the model.
///
/// Every tool is a small script over the extension API. The JavaScript helpers a script relies on
/// (paging over a list, compact records, transcript text) are defined once in <see cref="HelpersScript"/>.
/// </summary>
public static class PluginToolCatalog
{
    private const string RecordRef = "A record's id or its barcode (the ID users see, e.g. DX100 or DEP1).";

    /// <summary>The page offered when the model does not say how many items to return.</summary>
    public const int DefaultLimit = 200;

    /// <summary>The model can never ask for more than this many items in one call.</summary>
    public const int MaxLimit = 2000;

    /// <summary>The tool that sizes the case before any listing.</summary>
    public const string SummaryTool = "case_summary";

    /// <summary>The smaller page offered for tools whose rows carry full time ranges.</summary>
    public const int DefaultLimitForWideRows = 100;

    private static string Paged(ToolArguments a, string source, string compact, int defaultLimit = DefaultLimit) => $"__page({source}, {{ limit: {(a.Has("limit") ? a.Literal("limit") : defaultLimit.ToString(CultureInfo.InvariantCulture))}, offset: {a.LiteralOrNull("offset")}, query: {a.LiteralOrNull("query")}, full: {a.LiteralOrNull("full")} }}, {compact})";

    private static string RenderOptions(ToolArguments a)
    {
        var parts = new List<string>();
        if (a.Has("page")) parts.Add($"page: {a.Literal("page")}");
        if (a.Has("width")) parts.Add($"width: {a.Literal("width")}");
        if (a.Has("height")) parts.Add($"height: {a.Literal("height")}");
        if (!a.Has("width") && !a.Has("height")) parts.Add("height: 540");
        if (a.Has("format")) parts.Add($"format: {a.Literal("format")}");
        return "{ " + string.Join(", ", parts) + " }";
    }

    public static IReadOnlyList<PluginToolDefinition> Tools => Definitions;

    /// <summary>The API signatures of each tool, for prompts, fixtures and documentation.</summary>
    public static IReadOnlyDictionary<string, IReadOnlyList<string>> Uses =>
        Specs.ToDictionary(s => s.Name, s => (IReadOnlyList<string>)s.Uses, StringComparer.Ordinal);

    public static bool Contains(string toolName) => Specs.Any(s => s.Name == toolName);

    /// <summary>A tool's fixed result kind, for a recorded fixture.</summary>
    public static PluginToolResultKind ResultKindOf(string toolName) => Specs.First(s => s.Name == toolName).ResultKind;

    /// <summary>The script a tool runs with the model's arguments substituted; throws for an unknown tool or missing arguments.</summary>
    public static string BuildScript(string toolName, JsonElement? arguments)
    {
        var spec = Specs.FirstOrDefault(s => s.Name == toolName)
            ?? throw new KeyNotFoundException($"No tool named '{toolName}'.");
        var args = new ToolArguments(arguments, spec.Name);
        foreach (var field in spec.Schema.Fields)
        {
            if (field.Required && !args.Has(field.Name)) throw new System.ArgumentException($"'{toolName}' needs '{field.Name}'.");
        }
        return spec.Script(args);
    }

    private static PluginToolDefinition ToDefinition(ToolSpec spec)
    {
        var apiDocs = string.Join(" ", spec.Uses.Select(u => $"{u}: {PluginApiDocs.Lookup(null, u)}"));
        return new PluginToolDefinition
        {
            Name = spec.Name,
            Description = spec.Summary + " Extension API — " + apiDocs,
            InputSchema = JsonSerializer.SerializeToElement(ToJsonSchema(spec.Schema)),
            ResultKind = spec.ResultKind
        };
    }

    private static SchemaShape Schema(params (string Name, string Type, string Description, bool Required)[] fields) => new(fields);

    private static SchemaShape Schema((string Name, string Type, string Description, bool Required)[] common, params (string Name, string Type, string Description, bool Required)[] fields) => new([.. fields, .. common]);

    private static readonly (string Name, string Type, string Description, bool Required)[] Paging =
    [
        ("limit", "integer", $"How many items to return (default {DefaultLimit}; {DefaultLimitForWideRows} for designations and scenes; at most {MaxLimit}).", false),
        ("offset", "integer", "How many matching items to skip (for the next page).", false),
        ("query", "string", "Only items whose barcode, name, deponent or file name contains this text (case-insensitive).", false),
        ("full", "boolean", "True for the records exactly as the extension API gives them, with every field; default false for compact rows.", false)
    ];

    private static Dictionary<string, object?> ToJsonSchema(SchemaShape shape)
    {
        var properties = new Dictionary<string, object?>();
        foreach (var (name, type, description, _) in shape.Fields)
        {
            properties[name] = new Dictionary<string, object?>
            {
                ["type"] = type,
                ["description"] = description
            };
        }
        var schema = new Dictionary<string, object?>
        {
            ["type"] = "object",
            ["properties"] = properties
        };
        var required = shape.Fields.Where(f => f.Required).Select(f => f.Name).ToArray();
        if (required.Length > 0) schema["required"] = required;
        schema["additionalProperties"] = false;
        return schema;
    }

    private sealed record ToolSpec(string Name, string Summary, string[] Uses, SchemaShape Schema,
        PluginToolResultKind ResultKind, System.Func<ToolArguments, string> Script);

    private sealed record SchemaShape(IReadOnlyList<(string Name, string Type, string Description, bool Required)> Fields);

    private static readonly PluginToolCatalog.ToolSpec[] Specs =
    [
        new("case_summary",
            "The open case in numbers: depositions, designations (and how many are untuned), designation lists, documents, clips and missing media files — call it first to size the other calls.",
            ["oblaro.case.info", "oblaro.case.depositions.all", "oblaro.case.designations.all", "oblaro.case.scripts.all", "oblaro.case.documents.all", "oblaro.case.clips.all", "oblaro.case.missingMedia"],
            Schema(),
            PluginToolResultKind.Json,
            _ => "(function () { var des = oblaro.case.designations.all(); var scripts = oblaro.case.scripts.all(); return { case: oblaro.case.info().name, depositions: oblaro.case.depositions.all().length, designations: des.length, untunedDesignations: des.filter(function (d) { return !d.isStartTuned && !d.isStopTuned; }).length, designationLists: scripts.filter(function (s) { return s.mediaType === 'DesignationScript'; }).length, presentations: scripts.filter(function (s) { return s.mediaType === 'MediaScript'; }).length, timelines: scripts.filter(function (s) { return s.mediaType === 'TimelineScript'; }).length, documents: oblaro.case.documents.all().length, clips: oblaro.case.clips.all().length, missingMediaFiles: oblaro.case.missingMedia().length }; })()"),
        new("list_depositions",
            "The depositions (transcripts) in the open case, paged. Compact rows: { barcode, deponent, date, segmentCount, hasVideo }.",
            ["oblaro.case.depositions.all"],
            Schema(Paging),
            PluginToolResultKind.Json,
            a => Paged(a, "oblaro.case.depositions.all()", "__compact.deposition")),
        new("list_designations",
            "Designations (page-line ranges of a deposition) with their times and tuned flags, paged: every designation in the case, one deposition's, or those a designation list plays. Compact rows: { barcode, deposition, deponent, pageLineRange, firstPgLn, lastPgLn, startSeconds, stopSeconds, durationSeconds, highlighter, side, isStartTuned, isStopTuned } (hideVideo and isReadOnly only when true).",
            ["oblaro.case.designations.all", "oblaro.case.designations.forDeposition", "oblaro.case.designations.forScript", "oblaro.case.highlighters.all"],
            Schema(Paging,
                ("depositionId", "string", $"Only this deposition's designations. {RecordRef}", false),
                ("scriptId", "string", $"Only the designations this designation list plays, in its order. {RecordRef}", false)),
            PluginToolResultKind.Json,
            a => Paged(a,
                a.Has("scriptId") ? $"oblaro.case.designations.forScript({a.Literal("scriptId")})"
                    : a.Has("depositionId") ? $"oblaro.case.designations.forDeposition({a.Literal("depositionId")})"
                    : "oblaro.case.designations.all()",
                a.Has("depositionId") || a.Has("scriptId") ? "__compact.designationOfOne" : "__compact.designation",
                DefaultLimitForWideRows)),
        new("list_scripts",
            "The scripts in the case — designation lists, presentations and timelines — paged. Compact rows: { barcode, name, mediaType, sceneCount }.",
            ["oblaro.case.scripts.all"],
            Schema(Paging),
            PluginToolResultKind.Json,
            a => Paged(a, "oblaro.case.scripts.all()", "__compact.script")),
        new("list_scenes",
            "The scenes of one script, in order, paged. A designation list's scenes each carry the designation they play as a compact row.",
            ["oblaro.case.scenes.forScript", "oblaro.case.highlighters.all"],
            Schema(Paging, ("scriptId", "string", $"The script. {RecordRef}", true)),
            PluginToolResultKind.Json,
            a => Paged(a, $"oblaro.case.scenes.forScript({a.Literal("scriptId")})", "__compact.scene", DefaultLimitForWideRows)),
        new("list_documents",
            "The documents in the case, paged. Compact rows: { barcode, name, filename, pageCount, isPdf, isAdmitted }.",
            ["oblaro.case.documents.all"],
            Schema(Paging),
            PluginToolResultKind.Json,
            a => Paged(a, "oblaro.case.documents.all()", "__compact.document")),
        new("list_pages",
            "The pages of one document, in order, paged. Compact rows: { barcode, pageNumber, batesNumber, isAdmitted }.",
            ["oblaro.case.pages.forDocument"],
            Schema(Paging, ("documentId", "string", $"The document. {RecordRef}", true)),
            PluginToolResultKind.Json,
            a => Paged(a, $"oblaro.case.pages.forDocument({a.Literal("documentId")})", "__compact.page")),
        new("list_clips",
            "The clips in the case, paged. Compact rows: { barcode, source, startSeconds, stopSeconds, durationSeconds }.",
            ["oblaro.case.clips.all"],
            Schema(Paging),
            PluginToolResultKind.Json,
            a => Paged(a, "oblaro.case.clips.all()", "__compact.clip")),
        new("list_highlighters",
            "The case's designation highlighters: { id, description, side }. A designation row names its highlighter by description and its side by group; counter-designations are told by the description.",
            ["oblaro.case.highlighters.all"],
            Schema(),
            PluginToolResultKind.Json,
            _ => "oblaro.case.highlighters.all().map(function (h) { return { id: h.id, description: h.description, side: h.group }; })"),
        new("list_missing_media",
            "The video files the case expects but cannot find, grouped by the deposition or audio/video item they belong to: [{ source, sourceName, kind, missing: [file names], folder }].",
            ["oblaro.case.missingMedia"],
            Schema(),
            PluginToolResultKind.Json,
            _ => "__compact.missingMedia(oblaro.case.missingMedia())"),
        new("find_records",
            "Records whose barcode, name, deponent or file name contains the text (case-insensitive), across depositions, documents, scripts, clips and designations: { barcode, name, mediaType, deponent?, filename? }.",
            ["oblaro.case.find"],
            Schema(("query", "string", "The text to look for: a surname, part of a file name, an exhibit number.", true),
                ("mediaType", "string", "Only this kind: Deposition, Document, DesignationScript, MediaScript, TimelineScript, Clip or Designation.", false),
                ("limit", "integer", "At most this many hits (default 50).", false)),
            PluginToolResultKind.Json,
            a => $"oblaro.case.find({a.Literal("query")}, {{ mediaType: {a.LiteralOrNull("mediaType")}, limit: {a.LiteralOrNull("limit")} }}).map(function (h) {{ var r = {{ barcode: h.barcode, name: h.name, mediaType: h.mediaType }}; if (h.deponent) {{ r.deponent = h.deponent; }} if (h.filename) {{ r.filename = h.filename; }} return r; }})"),
        new("get_record",
            "Any record by id or barcode, exactly as the extension API gives it (its mediaType says what it is), or null.",
            ["oblaro.case.get"],
            Schema(("id", "string", RecordRef, true)),
            PluginToolResultKind.Json,
            a => $"oblaro.case.get({a.Literal("id")})"),
        new("get_transcript",
            "Transcript lines as text, one per line: \"12:05 Q. Where were you?\" (page:line, prefix, text). Give a designation to get the lines it covers; give a deposition with a page or page-line range for part of its transcript. A whole deposition is refused unless a limit is given.",
            ["oblaro.media.transcriptLines", "oblaro.media.transcript", "oblaro.case.get"],
            Schema(("id", "string", "A designation (its lines), or a deposition. " + RecordRef, true),
                ("fromPage", "integer", "For a deposition: the first page to include.", false),
                ("toPage", "integer", "For a deposition: the last page to include.", false),
                ("fromPgLn", "integer", "For a deposition: the first page-line to include (pgLn = page * 100 + line, as a designation's firstPgLn).", false),
                ("toPgLn", "integer", "For a deposition: the last page-line to include.", false),
                ("limit", "integer", "At most this many lines (from the start of the range).", false),
                ("format", "string", "'text' (default) or 'json' for the full line records.", false)),
            PluginToolResultKind.Json,
            a => $"__transcript({a.Literal("id")}, {{ fromPage: {a.LiteralOrNull("fromPage")}, toPage: {a.LiteralOrNull("toPage")}, fromPgLn: {a.LiteralOrNull("fromPgLn")}, toPgLn: {a.LiteralOrNull("toPgLn")}, limit: {a.LiteralOrNull("limit")}, format: {a.LiteralOrNull("format")} }})"),
        new("media_file_info",
            "What is known about a record's media file: whether it exists, its size and kind, and for audio and video its duration and codecs.",
            ["oblaro.media.file"],
            Schema(("id", "string", RecordRef, true)),
            PluginToolResultKind.Json,
            a => $"oblaro.media.file({a.Literal("id")})"),
        new("render_image",
            "A picture of a record as the viewer presents it — a page, an annotation, a scene, or a clip, designation or segment at the frame it starts on — returned as an image.",
            ["oblaro.imaging.render", "oblaro.base64.encode"],
            Schema(("id", "string", RecordRef, true),
                ("page", "integer", "For a document: which page of its file (1-based).", false),
                ("width", "integer", "Width in pixels (default: height 540, width to match).", false),
                ("height", "integer", $"Height in pixels (default 540; up to {6600}).", false),
                ("format", "string", "'png' (default) or 'jpeg'.", false)),
            PluginToolResultKind.Image,
            a => "(function () { var p = oblaro.imaging.render(" + a.Literal("id") + ", " + RenderOptions(a) + "); return { format: p.format, width: p.width, height: p.height, base64: oblaro.base64.encode(p.bytes) }; })()"),
        new("save_output",
            "Write a file into the open case's reports folder (with no case open, the Extensions folder's Exports) and return its path. Text as given, or binary content as base64; a PDF built with pdf-lib in oblaro_eval is usually saved from the script itself.",
            ["oblaro.output.saveText", "oblaro.output.save", "oblaro.base64.decode"],
            Schema(("filename", "string", "A file name (never a path); a taken name is saved as 'name (2).ext'.", true),
                ("content", "string", "The text, or the base64 of the bytes.", true),
                ("encoding", "string", "'text' (default) or 'base64'.", false)),
            PluginToolResultKind.Path,
            a => a.String("encoding") == "base64"
                ? $"oblaro.output.save({a.Literal("filename")}, oblaro.base64.decode({a.Literal("content")}))"
                : $"oblaro.output.saveText({a.Literal("filename")}, {a.Literal("content")})"),
    ];

    /// <summary>The helpers' source, with the page size and page limit still to be filled in.</summary>
    public const string Helpers = """
(function (global) {
    'use strict';
    var highlighters = null;
    function highlighter(id) {
        if (id === null || id === undefined) { return null; }
        if (highlighters === null) {
            highlighters = {};
            oblaro.case.highlighters.all().forEach(function (h) { highlighters[h.id] = h; });
        }
        return highlighters[id] || null;
    }
    function day(date) { return date ? String(date).slice(0, 10) : null; }
    function matches(record, needle) {
        if (!needle) { return true; }
        var n = String(needle).toLowerCase();
        return [record.barcode, record.name, record.deponent, record.filename, record.documentName, record.sourceBarcode]
            .some(function (v) { return v !== null && v !== undefined && String(v).toLowerCase().indexOf(n) >= 0; });
    }
    global.__page = function (all, options, compact) {
        options = options || {};
        var limit = options.limit === null || options.limit === undefined ? __PAGE_DEFAULT__ : Math.max(1, Math.min(__PAGE_MAX__, Math.round(Number(options.limit))));
        var offset = Math.max(0, Math.round(Number(options.offset) || 0));
        var hits = options.query ? all.filter(function (r) { return matches(r, options.query); }) : all;
        var slice = hits.slice(offset, offset + limit);
        var result = {
            total: hits.length,
            offset: offset,
            count: slice.length,
            items: options.full ? slice : slice.map(compact)
        };
        if (offset + slice.length < hits.length) {
            result.next = 'offset ' + (offset + slice.length) + ' for the next ' + Math.min(limit, hits.length - offset - slice.length) + ' of ' + hits.length;
        }
        return result;
    };
    function designation(d, omitDeposition) {
        var h = highlighter(d.highlighterId);
        var r = {
            barcode: d.barcode,
            deposition: d.depositionBarcode,
            deponent: d.deponent,
            pageLineRange: d.pageLineRange,
            firstPgLn: d.firstPgLn,
            lastPgLn: d.lastPgLn,
            startSeconds: d.startSeconds,
            stopSeconds: d.stopSeconds,
            durationSeconds: d.durationSeconds,
            highlighter: h ? h.description : d.highlighterId,
            side: h ? h.group : null,
            isStartTuned: d.isStartTuned,
            isStopTuned: d.isStopTuned
        };
        if (omitDeposition) { delete r.deposition; delete r.deponent; }
        if (d.hideVideo) { r.hideVideo = true; }
        if (d.isReadOnly) { r.isReadOnly = true; }
        return r;
    }
    global.__compact = {
        deposition: function (d) {
            return { barcode: d.barcode, deponent: d.deponent, date: day(d.date), segmentCount: d.segmentCount,
                hasVideo: !!d.filename && !/_oblaro_no_sync/i.test(d.filename) };
        },
        designation: function (d) { return designation(d, false); },
        designationOfOne: function (d) { return designation(d, true); },
        script: function (s) { return { barcode: s.barcode, name: s.name || s.barcode, mediaType: s.mediaType, sceneCount: s.sceneCount }; },
        scene: function (s) {
            var r = { barcode: s.barcode, durationSeconds: s.durationSeconds };
            if (s.designation) { r.designation = designation(s.designation, false); } else { r.attachmentId = s.attachmentId; }
            return r;
        },
        document: function (d) { return { barcode: d.barcode, name: d.name, filename: d.filename, pageCount: d.pageCount, isPdf: d.isPdf, isAdmitted: d.isAdmitted }; },
        page: function (p) { return { barcode: p.barcode, pageNumber: p.pageNumber, batesNumber: p.batesNumber, isAdmitted: p.isAdmitted }; },
        clip: function (c) { return { barcode: c.barcode, source: c.sourceBarcode, startSeconds: c.startSeconds, stopSeconds: c.stopSeconds, durationSeconds: c.durationSeconds }; },
        missingMedia: function (items) {
            var groups = {};
            var order = [];
            items.forEach(function (m) {
                var key = m.sourceBarcode || m.sourceId || m.barcode;
                if (!groups[key]) {
                    var folder = m.expectedPath ? String(m.expectedPath).replace(/[\\/][^\\/]*$/, '') : null;
                    groups[key] = { source: key, sourceName: m.sourceName, kind: m.depositionId ? 'deposition' : 'audiovisual', missing: [], folder: folder };
                    order.push(key);
                }
                groups[key].missing.push(m.filename);
            });
            return order.map(function (k) { return groups[k]; });
        }
    };
    function pad(n) { return (n < 10 ? '0' : '') + n; }
    function textOf(lines) {
        return lines.map(function (l) {
            return l.page + ':' + pad(l.line) + ' ' + (l.prefix ? l.prefix + ' ' : '') + (l.text || '');
        }).join('\n');
    }
    global.__transcript = function (id, options) {
        options = options || {};
        var record = oblaro.case.get(id);
        if (!record) { throw new Error('No record \'' + id + '\' in this case.'); }
        var lines;
        var what;
        if (record.mediaType === 'Designation' || record.mediaType === 'DesignationScene') {
            lines = oblaro.media.transcriptLines(record);
            what = record.barcode;
        } else {
            var from = options.fromPgLn !== null && options.fromPgLn !== undefined ? Number(options.fromPgLn)
                : options.fromPage !== null && options.fromPage !== undefined ? Number(options.fromPage) * 100 : null;
            var to = options.toPgLn !== null && options.toPgLn !== undefined ? Number(options.toPgLn)
                : options.toPage !== null && options.toPage !== undefined ? Number(options.toPage) * 100 + 99 : null;
            var all = oblaro.media.transcript(record);
            lines = all.filter(function (l) { return (from === null || l.pgLn >= from) && (to === null || l.pgLn <= to); });
            what = record.barcode;
            if (from === null && to === null && (options.limit === null || options.limit === undefined)) {
                throw new Error('\'' + what + '\' has ' + all.length + ' transcript lines (pages ' + (all.length ? all[0].page + '-' + all[all.length - 1].page : 'none')
                    + '). Give fromPage/toPage or fromPgLn/toPgLn for a part of it, a limit, or a designation for its lines.');
            }
        }
        var total = lines.length;
        if (options.limit !== null && options.limit !== undefined) {
            lines = lines.slice(0, Math.max(1, Math.round(Number(options.limit))));
        }
        if (options.format === 'json') {
            return { record: what, total: total, count: lines.length, lines: lines };
        }
        var text = textOf(lines);
        return lines.length < total ? text + '\n(' + lines.length + ' of ' + total + ' lines; raise limit or narrow the range for the rest)' : text;
    };
})(globalThis);
""";

    /// <summary>
    /// The catalog's helpers: paging over a list with an offset, a query and a limit; compact one-line
    /// records for the shapes a model sends around most (case paths stay off the wire); and
    /// get_transcript's page-numbered text.
    /// </summary>
    public static string HelpersScript { get; } = Helpers
        .Replace("__PAGE_DEFAULT__", DefaultLimit.ToString(CultureInfo.InvariantCulture))
        .Replace("__PAGE_MAX__", MaxLimit.ToString(CultureInfo.InvariantCulture));

    private static readonly IReadOnlyList<PluginToolDefinition> Definitions = Specs.Select(ToDefinition).ToArray();

    /// <summary>
    /// The model's arguments rendered as JavaScript literals for substitution into a tool script. Every
    /// value the model sends is untrusted: strings, objects and arrays become JSON string literals (never
    /// evaluated), while numbers and booleans pass through as sent.
    /// </summary>
    private sealed class ToolArguments(JsonElement? arguments, string tool)
    {
        private readonly JsonElement? _arguments = arguments is { ValueKind: JsonValueKind.Object } ? arguments : null;
        private readonly string _tool = tool;

        public bool Has(string name) => _arguments is { } a
            && a.TryGetProperty(name, out var value)
            && value.ValueKind is not JsonValueKind.Undefined and not JsonValueKind.Null;

        public string? String(string name) => Has(name) && _arguments!.Value.GetProperty(name) is { ValueKind: JsonValueKind.String } value
            ? value.GetString()
            : null;

        public string Literal(string name)
        {
            if (!Has(name)) throw new ArgumentException($"'{_tool}' needs '{name}'.");
            var value = _arguments!.Value.GetProperty(name);
            return value.ValueKind is JsonValueKind.Number or JsonValueKind.True or JsonValueKind.False
                ? value.GetRawText()
                : JsonSerializer.Serialize(value.ValueKind == JsonValueKind.String ? value.GetString() : value.GetRawText());
        }

        public string LiteralOrNull(string name) => Has(name) ? Literal(name) : "null";
    }
}
