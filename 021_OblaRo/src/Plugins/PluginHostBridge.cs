/*
 * Every host method the script calls first checks cancellation through Enter, and most also check
 * a permission through Require: CaseRead for case calls, MediaRead for media and rendering,
 * FFmpegRun and OutputWrite for their own; text, zip and progress tools need none. Zip builders
 * live in a handle-keyed map, a rendered picture waits in one field until taken, and the imaging
 * service is made on first use. The session must set BinaryLifter before any call that returns
 * bytes, call EndRun after each evaluation, and Close when done.
 */
using System.Diagnostics;
using System.Text;
using System.Text.Json;
using Jint;
using Jint.Native;
using OblaRo.IO;

namespace OblaRo.Plugins;

using JsonSerializer = System.Text.Json.JsonSerializer;

/// <summary>
/// The host object a plugin session's script reaches as <c>__oblaroHost</c>. The bootstrap builds
/// the <c>oblaro</c> api over it; every call checks the session's permissions here again, so an
/// api area the script rebuilt itself gains nothing. Records cross as ids in and JSON text out,
/// bytes as <c>Uint8Array</c>s.
/// </summary>
public sealed class PluginHostBridge
{
    /// <summary>The <c>oblaro.case.find</c> result limit when the script gives none.</summary>
    public const int DefaultFindLimit = 50;

    /// <summary>
    /// Gives the ffmpeg result camel-case property names in its JSON.
    /// </summary>
    private static readonly JsonSerializerOptions CamelCase = new() { PropertyNamingPolicy = JsonNamingPolicy.CamelCase };

    private readonly IPluginDataReader _dataReader;
    private readonly IPaths _paths;
    private readonly IFileManager _fileManager;
    private readonly IReadOnlySet<string> _permissions;
    private readonly Action<double, string> _progressSink;
    private readonly IPluginMediaReader _mediaReader;
    private readonly IPluginOutputFolders _outputFolders;
    private readonly ExtensionKind _kind;
    private readonly IPluginFFmpegRunner _ffmpeg;
    /// <summary>
    /// Invoked by imagingRender only while no imaging service is held.
    /// </summary>
    private readonly Func<IPluginImaging> _imagingFactory;
    private readonly CancellationToken _cancellationToken;
    /// <summary>
    /// Started at construction, so now() counts from the bridge's creation.
    /// </summary>
    private readonly Stopwatch _clock = Stopwatch.StartNew();
    /// <summary>
    /// Handles come from _nextZipHandle, which only grows, so a handle dropped by EndRun is never
    /// handed out again.
    /// </summary>
    private readonly Dictionary<int, PluginZipBuilder> _zips = new();
    private IPluginImaging? _imaging;
    private byte[]? _renderedBytes;
    private int _nextZipHandle;

    /// <param name="permissions">The granted permissions; null grants them all (the user's own
    /// console).</param>
    public PluginHostBridge(IPluginDataReader dataReader, IPaths paths, IFileManager fileManager,
        IReadOnlySet<string>? permissions, Action<double, string>? progressSink, IPluginMediaReader? mediaReader,
        IPluginOutputFolders? outputFolders, ExtensionKind kind, IPluginFFmpegRunner? ffmpeg,
        Func<IPluginImaging>? imagingFactory, CancellationToken cancellationToken)
    {
        _dataReader = dataReader;
        _paths = paths;
        _fileManager = fileManager;
        // Granted names pass through PluginPermissionNames.Normalize and are then matched
        // ordinally, case included.
        _permissions = permissions is null
            ? PluginPermissionNames.All
            : permissions.Select(PluginPermissionNames.Normalize).ToHashSet(StringComparer.Ordinal);
        _progressSink = progressSink;
        _mediaReader = mediaReader;
        _outputFolders = outputFolders;
        _kind = kind;
        _ffmpeg = ffmpeg;
        _imagingFactory = imagingFactory;
        _cancellationToken = cancellationToken;
    }

    /// <summary>Runs a bundled library into the session; set by the session.</summary>
    public Action<string>? LibraryLoader { get; set; }

    /// <summary>Makes a script <c>Uint8Array</c> of bytes; set by the session.</summary>
    public Func<byte[], JsValue>? BinaryLifter { get; set; }

    // --- tools ---

    public string apiVersion() => PluginEnvironment.ApiVersion;

    /// <summary>
    /// Sorted ordinally so the same grant always gives the same JSON array.
    /// </summary>
    public string permissions() =>
        JsonSerializer.Serialize(_permissions.Order(StringComparer.Ordinal).ToArray());

    /// <summary>
    /// Null text encodes as an empty array.
    /// </summary>
    public JsValue textEncode(string text) => Lift(Encoding.UTF8.GetBytes(text ?? string.Empty));

    /// <summary>
    /// Null or undefined decodes to an empty string.
    /// </summary>
    public string textDecode(JsValue bytes) => Encoding.UTF8.GetString(Bytes(bytes));

    /// <summary>
    /// The count is clamped to 0 through 65,536, so a negative count gives an empty array and a
    /// count of 100,000 gives 65,536 bytes.
    /// </summary>
    public JsValue randomBytes(int count) =>
        Lift(System.Security.Cryptography.RandomNumberGenerator.GetBytes(Math.Clamp(count, 0, 65_536)));

    /// <summary>Milliseconds since the session began, for <c>performance.now()</c>.</summary>
    public double now() => _clock.Elapsed.TotalMilliseconds;

    /// <summary>
    /// Throws InvalidOperationException when the session has set no LibraryLoader.
    /// </summary>
    public void libLoad(string name)
    {
        Enter();
        (LibraryLoader ?? throw new InvalidOperationException("Libraries cannot be loaded here."))(name);
    }

    public string libAvailable() => JsonSerializer.Serialize(PluginEnvironment.LibraryNames);

    public int zipCreate()
    {
        Enter();
        // Pre-increment makes the first handle 1.
        int handle = ++_nextZipHandle;
        _zips.Add(handle, new PluginZipBuilder());
        return handle;
    }

    /// <summary>
    /// Zip calls need no permission; Zip still checks cancellation and that the handle is open.
    /// </summary>
    public void zipAddText(int handle, string name, string text) => Zip(handle).AddText(name, text ?? string.Empty);

    public void zipAddBytes(int handle, string name, JsValue bytes) => Zip(handle).Add(name, Bytes(bytes));

    public JsValue zipToBytes(int handle) => Lift(Zip(handle).ToBytes());

    public void progress(double fraction, string? message)
    {
        Enter();
        // The fraction is clamped to 0 through 1, e.g. 1.4 is reported as 1.
        _progressSink?.Invoke(Math.Clamp(fraction, 0, 1), message);
    }

    public string base64Encode(JsValue bytes) => Convert.ToBase64String(Bytes(bytes));

    /// <summary>
    /// Text that is not valid Base64 throws FormatException; null decodes to an empty array.
    /// </summary>
    public JsValue base64Decode(string text) => Lift(Convert.FromBase64String(text ?? string.Empty));

    // --- case:read ---

    public string caseInfo() => Read(r => r.CaseInfoJson());
    public string caseGet(string id) => Read(r => r.RecordJson(id));
    public string caseDepositionsAll() => Read(r => r.DepositionsJson());
    public string caseDepositionsGet(string id) => Read(r => r.DepositionJson(id));
    public string caseSegmentsGet(string id) => Read(r => r.SegmentJson(id));
    public string caseSegmentsForDeposition(string id) => Read(r => r.SegmentsForDepositionJson(id));
    public string caseDesignationsAll() => Read(r => r.DesignationsJson());
    public string caseDesignationsGet(string id) => Read(r => r.DesignationJson(id));
    public string caseDesignationsForDeposition(string id) => Read(r => r.DesignationsForDepositionJson(id));
    public string caseDesignationsForScript(string id) => Read(r => r.DesignationsForScriptJson(id));
    public string caseScriptsAll() => Read(r => r.ScriptsJson());
    public string caseScriptsGet(string id) => Read(r => r.ScriptJson(id));
    public string caseScenesGet(string id) => Read(r => r.SceneJson(id));
    public string caseScenesForScript(string id) => Read(r => r.ScenesForScriptJson(id));
    public string caseScenesForDeposition(string id) => Read(r => r.ScenesForDepositionJson(id));
    public string caseDocumentsAll() => Read(r => r.DocumentsJson());
    public string caseDocumentsGet(string id) => Read(r => r.DocumentJson(id));
    public string casePagesGet(string id) => Read(r => r.PageJson(id));
    public string casePagesForDocument(string id) => Read(r => r.PagesForDocumentJson(id));
    public string caseClipsAll() => Read(r => r.ClipsJson());
    public string caseClipsGet(string id) => Read(r => r.ClipJson(id));
    public string caseClipsForSegment(string id) => Read(r => r.ClipsForSegmentJson(id));
    public string caseHighlightersAll() => Read(r => r.HighlightersJson());
    public string caseMissingMedia() => Read(r => r.MissingMediaJson());

    /// <param name="optionsJson">{ mediaType?, limit? }, or null.</param>
    public string caseFind(string query, string? optionsJson)
    {
        string? mediaType = null;
        int limit = DefaultFindLimit;
        if (!string.IsNullOrWhiteSpace(optionsJson))
        {
            // Options that are not valid JSON throw JsonException; a root that is not an object is
            // ignored and the defaults stay.
            using var options = JsonDocument.Parse(optionsJson);
            if (options.RootElement.ValueKind == JsonValueKind.Object)
            {
                if (options.RootElement.TryGetProperty("mediaType", out var type) && type.ValueKind == JsonValueKind.String)
                    mediaType = type.GetString();
                // A limit below 1 becomes 1, e.g. 0 or -3; a fractional or out-of-range number
                // fails TryGetInt32 and keeps 50.
                if (options.RootElement.TryGetProperty("limit", out var max) && max.ValueKind == JsonValueKind.Number && max.TryGetInt32(out var n))
                    limit = Math.Max(1, n);
            }
        }

        // A null query is searched as an empty string, with the parsed media type and limit.
        return Read(r => r.FindJson(query ?? string.Empty, mediaType, limit));
    }

    // --- media:read ---

    public string mediaFile(string id) => Media(m => m.FileJson(id));
    public JsValue mediaBytes(string id) => Lift(Media(m => m.Bytes(id)));
    /// <summary>
    /// The double offset and length are clamped and then truncated by the casts: an offset of -5
    /// reads from 0, a length of 3.9 reads 3 bytes, and a huge length is capped at int.MaxValue.
    /// </summary>
    public JsValue mediaRead(string id, double offset, double length) =>
        Lift(Media(m => m.Read(id, (long)Math.Max(0, offset), (int)Math.Clamp(length, 0, int.MaxValue))));
    public string mediaTranscript(string id) => Media(m => m.TranscriptJson(id));
    public string mediaTranscriptLines(string id) => Media(m => m.TranscriptLinesJson(id));

    /// <summary>
    /// Renders the record; its bytes wait for <see cref="imagingTakeBytes"/>, the answer is its
    /// { width, height, format }.
    /// </summary>
    public string imagingRender(string id, string? optionsJson)
    {
        // Rendering needs the MediaRead permission, the same as reading media.
        Require(PluginPermissionNames.MediaRead);
        var options = PluginImageOptions.Parse(optionsJson);
        // The imaging service is made on the first render and reused until Close disposes it.
        _imaging ??= _imagingFactory?.Invoke() ?? throw new InvalidOperationException("Rendering pictures is not available here.");
        var image = _imaging.Render(id, options, _cancellationToken);
        // Only the latest render is kept; a second render before imagingTakeBytes replaces the
        // first picture's bytes.
        _renderedBytes = image.Bytes;
        return JsonSerializer.Serialize(new { width = image.Width, height = image.Height, format = image.Format });
    }

    public JsValue imagingTakeBytes()
    {
        // Taking clears the field, so a second take returns an empty array.
        var bytes = _renderedBytes ?? [];
        _renderedBytes = null;
        return Lift(bytes);
    }

    // --- ffmpeg:run ---

    public string ffmpegRun(string id, string argumentsJson, string outputFilename)
    {
        Require(PluginPermissionNames.FFmpegRun);
        var ffmpeg = _ffmpeg ?? throw new InvalidOperationException("FFmpeg is not available here.");
        // A JSON null for the arguments becomes an empty list; malformed JSON throws.
        var arguments = JsonSerializer.Deserialize<string[]>(argumentsJson ?? "[]") ?? [];
        // The one file goes into the extension's output folder, as a save does; a taken name gets " (2)".
        var folder = _outputFolders?.GetFolder(_kind) ?? throw new InvalidOperationException("Saving files is not available here.");
        var path = Path.Combine(folder, PluginZipBuilder.CleanEntryName(outputFilename));
        // The cleaned name may hold subfolders, so the file's folder is created before the run.
        _fileManager.EnsureFolder(Path.GetDirectoryName(path)!);
        // The progress sink and cancellation token pass through to the run, and the answer is its
        // result serialized as JSON.
        var result = ffmpeg.Run(id, arguments, _fileManager.GetFirstAvailableFilePath(path), _progressSink, _cancellationToken);
        return JsonSerializer.Serialize(result, CamelCase);
    }

    // --- output:write ---

    /// <summary>Saves bytes into the extension's output folder; answers with the saved path.</summary>
    public string outputSave(string filename, JsValue bytes, bool open) => Save(filename, Bytes(bytes), open);

    public string outputSaveText(string filename, string text, bool open) =>
        Save(filename, Encoding.UTF8.GetBytes(text ?? string.Empty), open);

    private string Save(string filename, byte[] bytes, bool open)
    {
        // The permission check comes before the folder lookup, so a missing permission is reported
        // even where saving is unavailable.
        Require(PluginPermissionNames.OutputWrite);
        var folder = _outputFolders?.GetFolder(_kind) ?? throw new InvalidOperationException("Saving files is not available here.");
        // Only a relative path of plain names is taken, so a save never leaves the folder.
        var path = Path.Combine(folder, PluginZipBuilder.CleanEntryName(filename));
        _fileManager.EnsureFolder(Path.GetDirectoryName(path)!);
        path = _fileManager.GetFirstAvailableFilePath(path);
        File.WriteAllBytes(path, bytes);
        if (open)
            _fileManager.OpenInDefaultApp(path);
        return path;
    }

    // --- run lifetime ---

    /// <summary>Drops what one evaluation left behind: unfinished zips and an untaken picture.</summary>
    public void EndRun()
    {
        // Disposing the builders and clearing the map makes their handles fail in Zip with "no
        // longer open".
        _renderedBytes = null;
        foreach (var zip in _zips.Values)
            zip.Dispose();
        _zips.Clear();
    }

    /// <summary>Ends the session's use of the host.</summary>
    public void Close()
    {
        EndRun();
        // Dropping the imaging service means a later render makes a new one through the factory.
        _imaging?.Dispose();
        _imaging = null;
    }

    private void Enter() => _cancellationToken.ThrowIfCancellationRequested();

    private void Require(string permission)
    {
        Enter();
        // A missing permission reaches the script as UnauthorizedAccessException naming the
        // permission.
        if (!_permissions.Contains(permission))
            throw new UnauthorizedAccessException($"This extension does not have the '{permission}' permission.");
    }

    private string Read(Func<IPluginDataReader, string> read)
    {
        Require(PluginPermissionNames.CaseRead);
        return read(_dataReader);
    }

    private T Media<T>(Func<IPluginMediaReader, T> read)
    {
        Require(PluginPermissionNames.MediaRead);
        // The permission is checked before the reader's presence, so an unpermitted call never
        // reaches the reader.
        return read(_mediaReader ?? throw new InvalidOperationException("Reading media is not available here."));
    }

    private PluginZipBuilder Zip(int handle)
    {
        Enter();
        return _zips.TryGetValue(handle, out var zip) ? zip : throw new ArgumentException("That zip is no longer open.");
    }

    /// <summary>
    /// Lift fails until the session sets BinaryLifter, so byte-returning calls need a started
    /// session.
    /// </summary>
    private JsValue Lift(byte[] bytes) =>
        (BinaryLifter ?? throw new InvalidOperationException("The session has not started."))(bytes);

    /// <summary>
    /// Null and undefined count as no bytes; any other value that is not a Uint8Array throws.
    /// </summary>
    private static byte[] Bytes(JsValue value) =>
        value.IsUint8Array() ? value.AsUint8Array()
        : value.IsNull() || value.IsUndefined() ? []
        : throw new ArgumentException("Expected a Uint8Array.");
}
