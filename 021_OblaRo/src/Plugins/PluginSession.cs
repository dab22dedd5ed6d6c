/*
 * Hosts a Jint JavaScript engine in which plugin scripts run against the open case, behind a
 * JavaScript bootstrap that exposes the plugin API and forwards every host or case operation to
 * the bridge object. The constructor sets the engine limits, hands the bridge two callbacks into
 * this engine, publishes the host and console globals, and then runs the bootstrap. Evaluate,
 * InvokeEntry, GetCompletions and Dispose all go through one single-slot semaphore, so only one of
 * them uses the engine at a time. Evaluate and InvokeEntry end the bridge run in finally on every
 * path. They report failures as a PluginEvaluation with IsError set instead of throwing, and
 * FormatResult renders results as JSON cut to the result limit.
 */
using System.Globalization;
using System.Threading;
using Jint;
using Jint.Native;
using Jint.Native.Json;

namespace OblaRo.Plugins;

/// <summary>
/// A live script session over a case, from the Plugins panel. Creating one runs the
/// bootstrap, defining the plugin surface; it stays open until disposed so globals the
/// script creates survive across evaluations.
/// <para>One evaluation at a time per session — concurrent calls execute one at a time
/// (see <see cref="EvaluateAsync"/>).</para>
/// </summary>
public sealed class PluginSession : IDisposable
{
    /// <summary>
    /// Default per-run cap passed to TimeoutInterval when the constructor gets no
    /// evaluationTimeout.
    /// </summary>
    private static readonly TimeSpan EvaluationTimeout = TimeSpan.FromSeconds(30);
    /// <summary>
    /// Bounds how long InvokeEntry waits for a promise returned by the entry function to settle
    /// after pending tasks are processed.
    /// </summary>
    private static readonly TimeSpan PromiseSettleTimeout = TimeSpan.FromSeconds(1);
    /// <summary>The memory ceiling for one session, in bytes.</summary>
    internal const long MemoryLimitBytes = 512L * 1024 * 1024;
    /// <summary>
    /// Call depth passed to LimitRecursion.
    /// </summary>
    private const int RecursionLimit = 128;

    /// <summary>
    /// Offered only when completing a bare global name, where target is null, and matched against
    /// the prefix ignoring case.
    /// </summary>
    private static readonly string[] Keywords = ["await", "break", "case", "catch", "class", "const", "continue", "default", "delete", "do", "else", "false", "finally", "for", "function", "if", "in", "instanceof", "let", "new", "null", "of", "return", "switch", "throw", "true", "try", "typeof", "undefined", "var", "while"];

    private readonly Engine _engine;
    private readonly PluginHostBridge _bridge;
    private readonly JsonSerializer _jsonSerializer;
    /// <summary>
    /// Single-count semaphore: Evaluate, InvokeEntry and Dispose wait on it, while GetCompletions
    /// only tries it and gives up at once if it is taken.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Names that LoadLibrary has already executed. Matching ignores case, so "Foo" and "foo" load
    /// once between them.
    /// </summary>
    private readonly HashSet<string> _loadedLibraries = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Character limit handed to PluginResultCut for every formatted result.
    /// </summary>
    private readonly int _resultLimit;
    /// <summary>
    /// Indent argument for JSON serialisation: undefined gives compact one-line output, and two
    /// spaces gives indented output.
    /// </summary>
    private readonly JsValue _resultIndent;
    /// <summary>
    /// Written only by Dispose while it holds the gate, and read under the gate by every entry
    /// point, so a call queued behind Dispose returns instead of touching the disposed engine.
    /// </summary>
    private bool _isDisposed;

    /// <summary>The result size limit used when none is given.</summary>
    public const int DefaultResultLimit = 65_536;

    /// <summary>
    /// Prepares a session over the given bridge, with <paramref name="console"/> as the
    /// script's <c>console</c>.
    /// <para><paramref name="evaluationTimeout"/>, when given, replaces the 30s cap.</para>
    /// <para><paramref name="cancellationToken"/> stops an entry when cancelled.</para>
    /// </summary>
    public PluginSession(
        PluginHostBridge bridge,
        PluginConsole console,
        TimeSpan? evaluationTimeout = null,
        CancellationToken cancellationToken = default,
        int? resultLimit = null,
        bool compactResults = false)
    {
        // Null falls back to DefaultResultLimit, 65,536 characters.
        _resultLimit = resultLimit ?? DefaultResultLimit;
        _resultIndent = compactResults ? JsValue.Undefined : new JsString("  ");
        _engine = new Engine(options =>
        {
            // Every script runs in strict mode, and the bootstrap also declares it.
            options.Strict();
            options.LimitMemory(MemoryLimitBytes);
            options.LimitRecursion(RecursionLimit);
            options.TimeoutInterval(evaluationTimeout ?? EvaluationTimeout);
            // A token that can never be cancelled is not registered with the engine.
            if (cancellationToken.CanBeCanceled) options.CancellationToken(cancellationToken);
            // Makes the engine's culture-dependent formatting use the invariant culture instead of
            // the machine's.
            options.Culture(CultureInfo.InvariantCulture);
            // Host exceptions that pass IsCatchableHostError surface in the script as catchable
            // errors. The rest propagate out of the engine and reach the catch blocks in Evaluate
            // and InvokeEntry.
            options.CatchClrExceptions(IsCatchableHostError);
        });

        // One serialiser bound to this engine, reused by FormatResult for every result.
        _jsonSerializer = new JsonSerializer(_engine);
        _bridge = bridge;
        // The bridge calls back into this session: a library load executes source in this engine,
        // and byte arrays are wrapped as Uint8Array from this engine's intrinsics.
        bridge.LibraryLoader = LoadLibrary;
        bridge.BinaryLifter = bytes => _engine.Intrinsics.Uint8Array.Construct(bytes);
        // The bootstrap reads __oblaroHost and console as globals, so both must be set before it
        // executes.
        _engine.SetValue("__oblaroHost", bridge);
        _engine.SetValue("console", console);

        // The surface itself is defined in JavaScript so the API shape remains a single
        // readable thing. Everything touching host or case state goes through __oblaroHost.
        _engine.Execute(BootstrapScript);
    }

    /// <summary>
    /// Whether a host exception may be caught by the script. Engine errors and host
    /// limits (timeout, cancellation) may not: they end the run.
    /// </summary>
    private static bool IsCatchableHostError(Exception exception) =>
        exception is not (JintException or TimeoutException or OperationCanceledException);

    /// <summary>Evaluates a script, off the calling thread. The Plugins panel does not execute scripts on the UI thread.</summary>
    public Task<PluginEvaluation> EvaluateAsync(string code) => Task.Run(() => Evaluate(code));

    /// <summary>Evaluates a script now, blocking the calling thread until it finishes.</summary>
    public PluginEvaluation Evaluate(string code)
    {
        // Blocks until any other evaluation, entry call, completion or disposal releases the gate.
        _gate.Wait();
        // TickCount64 is in milliseconds. For example, a start of 10,000 and an end reading of
        // 10,250 give Elapsed 250 ms.
        long started = Environment.TickCount64;
        try
        {
            // Checked only after the gate is held, so a session disposed while this call waited
            // reports the end with zero elapsed time.
            if (_isDisposed) return new PluginEvaluation(true, "This session has ended.", TimeSpan.Zero);
            // The result is the completion value of the last statement: "var a = 2; a * 3" yields
            // 6, shown as "6".
            var value = _engine.Evaluate(code);
            return new PluginEvaluation(false, FormatResult(value), Elapsed(started));
        }
        catch (Jint.Runtime.JavaScriptException ex)
        {
            // A JavaScript throw bubbles up to here — a TypeError, ReferenceError, or
            // anything the script rethrew. Return it as an error to display, rather
            // than letting a single bad script crash the whole session.
            string stack = ex.JavaScriptStackTrace;
            // The script stack is appended on a new line only when the engine supplied one.
            string message = string.IsNullOrEmpty(stack) ? ex.Message : ex.Message + "\n" + stack;
            return new PluginEvaluation(true, message, Elapsed(started));
        }
        catch (Exception ex)
        {
            // Any other exception, such as the timeout, cancellation or an engine limit, is
            // reported by its message, and the session stays usable for the next call.
            return new PluginEvaluation(true, ex.Message, Elapsed(started));
        }
        finally
        {
            // Runs on every path, including the disposed early return, and before the gate is
            // released, so the bridge's run has ended before another call can start.
            _bridge.EndRun();
            _gate.Release();
        }
    }

    /// <summary>
    /// Runs the script's top-level entry function directly. The argument is passed as
    /// parsed JSON, followed by the parsed context when <paramref name="contextJson"/> is
    /// given; a returned promise is given a short time to settle.
    /// </summary>
    public PluginEvaluation InvokeEntry(string functionName, string argumentJson, string? contextJson = null)
    {
        _gate.Wait();
        long started = Environment.TickCount64;
        try
        {
            if (_isDisposed) return new PluginEvaluation(true, "This session has ended.", TimeSpan.Zero);

            // Looks the name up among the engine's globals, which is why the function must be
            // declared at top level.
            var candidate = _engine.GetValue(functionName);
            // Only undefined and null are rejected here. Any other non-function value reaches
            // Invoke, and its failure is reported through the catch blocks.
            if (candidate.IsUndefined() || candidate.IsNull())
                return new PluginEvaluation(true, $"Entry function '{functionName}' was not found — the script must declare it at top level.", Elapsed(started));

            // A null argumentJson passes undefined. Text that is not valid JSON makes the parser
            // throw, which is reported as an error.
            var argument = argumentJson == null ? JsValue.Undefined : new JsonParser(_engine).Parse(argumentJson);
            // The context is passed as a second argument only when contextJson is given, so the
            // entry receives one or two arguments.
            var result = contextJson == null
                ? _engine.Invoke(candidate, argument)
                : _engine.Invoke(candidate, argument, new JsonParser(_engine).Parse(contextJson));

            // Run any pending continuations, then settle a returned promise within a
            // small window.
            _engine.Advanced.ProcessTasks();
            // A non-promise result passes through unchanged. A rejected promise raises
            // PromiseRejectedException, which is handled by the first catch.
            if (result.IsPromise())
                result = result.UnwrapIfPromise(PromiseSettleTimeout);
            return new PluginEvaluation(false, FormatResult(result), Elapsed(started));
        }
        catch (Jint.Runtime.PromiseRejectedException ex)
        {
            // Reports the rejection reason itself, formatted like a thrown error when it carries a
            // string message.
            return new PluginEvaluation(true, FormatRejection(ex.RejectedValue), Elapsed(started));
        }
        catch (Jint.Runtime.JavaScriptException ex)
        {
            string stack = ex.JavaScriptStackTrace;
            string message = string.IsNullOrEmpty(stack) ? ex.Message : ex.Message + "\n" + stack;
            return new PluginEvaluation(true, message, Elapsed(started));
        }
        catch (Exception ex)
        {
            return new PluginEvaluation(true, ex.Message, Elapsed(started));
        }
        finally
        {
            _bridge.EndRun();
            _gate.Release();
        }
    }

    /// <summary>
    /// A script-side rejection, rendered with its name, message and stack when it carries
    /// a string message; anything else goes through <see cref="FormatResult"/>.
    /// </summary>
    private string FormatRejection(JsValue reason)
    {
        // Only objects are probed. A primitive reason such as reject("nope") skips to FormatResult
        // and shows as the JSON string "\"nope\"".
        if (reason.IsObject())
        {
            var obj = reason.AsObject();
            var message = obj.Get("message");
            var stack = obj.Get("stack");
            if (message.IsString())
            {
                var name = obj.Get("name");
                // For reject(new TypeError("bad")), name is "TypeError" and the head is
                // "TypeError: bad", followed by the stack when it is a non-empty string.
                var prefix = name.IsString() ? name.AsString() + ": " : "";
                var head = prefix + message.AsString();
                return stack.IsString() && stack.AsString().Length > 0
                    ? head + "\n" + stack.AsString()
                    : head;
            }
        }
        // Objects without a string message, such as reject({ code: 7 }), are shown as JSON.
        return FormatResult(reason);
    }

    /// <summary>The elapsed time since a <see cref="Environment.TickCount64"/> reading.</summary>
    private static TimeSpan Elapsed(long startedTickCount) =>
        TimeSpan.FromMilliseconds(Environment.TickCount64 - startedTickCount);

    /// <summary>Completions for the text before the caret — the editor's Tab: the member names under a dot, else API and language globals. Cheap; never throws.</summary>
    public PluginCompletions GetCompletions(string textBeforeCaret)
    {
        // TryParse yields the target expression before a dot, or null for a bare name, and the
        // prefix being typed. Text it cannot parse gives no completions.
        if (!PluginCompletionQuery.TryParse(textBeforeCaret, out var target, out var prefix))
            return PluginCompletions.Empty;

        // A live evaluation owns the engine: Tab neither waits nor disturbs it.
        if (!_gate.Wait(0))
            return PluginCompletions.Empty;

        try
        {
            // Checked under the gate, so completions never touch an engine that Dispose has
            // released.
            if (_isDisposed)
                return PluginCompletions.Empty;

            // The target text is evaluated as script in the live session, with globalThis standing
            // in for a bare name. The bootstrap helper returns a JSON array of name and kind
            // pairs.
            var raw = _engine.Evaluate("__oblaroComplete(" + (target ?? "globalThis") + ")").AsString();
            using var document = System.Text.Json.JsonDocument.Parse(raw);

            var items = new List<PluginCompletionItem>();
            foreach (var element in document.RootElement.EnumerateArray())
            {
                var name = element.GetProperty("name").GetString()!;
                // Hides double-underscore names such as the bootstrap's own host and completion
                // globals. An empty prefix keeps every other name.
                if (name.StartsWith("__", StringComparison.Ordinal) || !name.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                    continue;

                // "function" is reported only for data properties whose value is a function, so
                // accessors count as plain members. Non-functions become Variable at global level
                // and Property under a dot.
                var kind = element.GetProperty("kind").GetString() == "function"
                    ? PluginCompletionKind.Function
                    : target == null ? PluginCompletionKind.Variable : PluginCompletionKind.Property;
                items.Add(new PluginCompletionItem(name, kind, PluginApiDocs.Lookup(target, name)));
            }

            // Keywords join only global completions: the prefix "re" adds "return" to any globals
            // starting with "re".
            if (target == null)
            {
                foreach (var keyword in Keywords)
                    if (keyword.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                        items.Add(new PluginCompletionItem(keyword, PluginCompletionKind.Keyword, null));
            }

            // Sorted by CompareItems, so keywords follow every other item.
            items.Sort(CompareItems);
            return new PluginCompletions(items, prefix);
        }
        catch
        {
            // Any failure, such as a target expression that throws or returns nothing usable,
            // yields an empty list, which is how this method avoids throwing.
            return PluginCompletions.Empty;
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>Non-keywords first, keywords next, then alphabetical.</summary>
    private static int CompareItems(PluginCompletionItem a, PluginCompletionItem b)
    {
        // Keywords rank 1 and everything else ranks 0. A variable "Reflect" therefore precedes the
        // keyword "return", and items of the same rank compare alphabetically ignoring case.
        int rank(PluginCompletionKind kind) => kind == PluginCompletionKind.Keyword ? 1 : 0;
        int diff = rank(a.Kind) - rank(b.Kind);
        return diff != 0 ? diff : string.Compare(a.Text, b.Text, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Runs a bundled library into the session, once per name.</summary>
    private void LoadLibrary(string name)
    {
        // Repeat loads of a name are a no-op.
        if (_loadedLibraries.Contains(name))
            return;

        // An unknown name fails with the list of bundled names. ArgumentException is not excluded
        // by IsCatchableHostError.
        if (!PluginEnvironment.TryGetLibrarySource(name, out var source))
            throw new ArgumentException("Unknown library '" + name + "'. Available: " + string.Join(", ", PluginEnvironment.LibraryNames));

        // The ".js" source name labels this library's code in engine errors and stacks.
        _engine.Execute(source, name + ".js");
        // Recorded only after the source has executed without throwing, so a library that failed
        // part-way can be loaded again.
        _loadedLibraries.Add(name);
    }

    /// <summary>A completion value as display text: JSON where it serialises, cut to the result limit; otherwise its plain text.</summary>
    private string FormatResult(JsValue value)
    {
        // Undefined and null are answered directly, because JSON serialisation of undefined
        // produces no text.
        if (value.IsUndefined()) return "undefined";
        if (value.IsNull()) return "null";

        try
        {
            // Serialisation yields undefined for values JSON cannot represent, such as functions,
            // and throws for others, such as cyclic objects. Both cases fall back to the plain
            // text below.
            var json = _jsonSerializer.Serialize(value, JsValue.Undefined, _resultIndent);
            if (!json.IsUndefined())
                return PluginResultCut.Apply(json.AsString(), _resultLimit, out _);
        }
        catch
        {
            // Not serialisable as JSON: fall back to the plain text below.
        }
        // The engine's own string form of the value, which is not cut to the result limit.
        return value.ToString();
    }

    /// <summary>Ends the session once any running evaluation has finished.</summary>
    public void Dispose()
    {
        // Waits for any running evaluation, entry call or completion to finish before tearing
        // down.
        _gate.Wait();
        try
        {
            _isDisposed = true;
            // The engine is disposed first and the bridge is closed after it, both still under the
            // gate.
            _engine.Dispose();
            _bridge.Close();
        }
        finally
        {
            // Released so that calls queued behind disposal proceed and return "This session has
            // ended.".
            _gate.Release();
        }
    }

    /// <summary>
    /// Runs once, as an immediately invoked function over globalThis. It adds TextEncoder,
    /// TextDecoder, crypto.getRandomValues, performance.now and self only where they are absent,
    /// mostly backed by host calls. It defines __oblaroComplete for GetCompletions and the
    /// always-present oblaro tools. It also adds the case, media, imaging, ffmpeg and output areas,
    /// each only when the host's permission list grants it. Host calls return JSON text, which j
    /// parses, and ref turns any record with an id into that id as a string.
    /// </summary>
    private const string BootstrapScript = @"(function (global) {
    'use strict';
    var host = __oblaroHost;

    // TextEncoder / TextDecoder are done by the HOST. As JavaScript they were a loop
    // over every character, and an interpreted loop allocates per step: encoding a
    // few hundred kilobytes of text spent the whole allocation budget of a run.
    if (typeof global.TextEncoder === 'undefined') {
        var TextEncoder = function () { this.encoding = 'utf-8'; };
        TextEncoder.prototype.encode = function (input) {
            return host.textEncode(String(input === undefined ? '' : input));
        };
        global.TextEncoder = TextEncoder;
    }

    if (typeof global.TextDecoder === 'undefined') {
        var TextDecoder = function () { this.encoding = 'utf-8'; };
        TextDecoder.prototype.decode = function (input) {
            if (input === undefined || input === null) { return ''; }
            // exactly the bytes the view covers: a subarray is not its whole buffer
            var bytes = input instanceof Uint8Array ? input
                : input.buffer ? new Uint8Array(input.buffer, input.byteOffset, input.byteLength)
                : new Uint8Array(input);
            return host.textDecode(bytes);
        };
        global.TextDecoder = TextDecoder;
    }

    if (typeof global.crypto === 'undefined') { global.crypto = {}; }
    if (typeof global.crypto.getRandomValues === 'undefined') {
        global.crypto.getRandomValues = function (array) {
            var view = array.buffer ? new Uint8Array(array.buffer, array.byteOffset, array.byteLength) : new Uint8Array(array);
            var bytes = host.randomBytes(view.length);
            for (var i = 0; i < view.length; i++) { view[i] = bytes[i]; }
            return array;
        };
    }

    if (typeof global.performance === 'undefined') {
        global.performance = { now: function () { return host.now(); } };
    }

    if (typeof global.self === 'undefined') { global.self = global; }

    function j(json) { return JSON.parse(json); }

    // Console completion support: enumerate a value's members (own + prototype chain;
    // Object() boxing makes primitives work). Descriptor-based — never invokes getters.
    global.__oblaroComplete = function (value) {
        if (value === null || value === undefined) { return '[]'; }
        var kinds = {};
        var obj = Object(value);
        var depth = 0;
        while (obj !== null && depth < 12) {
            var names = Object.getOwnPropertyNames(obj);
            for (var i = 0; i < names.length; i++) {
                var name = names[i];
                if (name === '__proto__' || kinds[name] !== undefined) { continue; }
                var kind = 'property';
                try {
                    var d = Object.getOwnPropertyDescriptor(obj, name);
                    if (d && typeof d.value === 'function') { kind = 'function'; }
                } catch (e) { }
                kinds[name] = kind;
            }
            obj = Object.getPrototypeOf(obj);
            depth++;
        }
        var out = [];
        for (var key in kinds) { out.push({ name: key, kind: kinds[key] }); }
        return JSON.stringify(out);
    };

    // the api surface mirrors the session's granted permissions: an ungranted area
    // is ABSENT (browser-extension semantics), and the bridge enforces regardless
    var permissions = j(host.permissions());
    function granted(permission) { return permissions.indexOf(permission) >= 0; }

    // wherever the api takes an id or a barcode, a record does as well: its id is used
    function ref(record) {
        return record !== null && typeof record === 'object' && record.id !== undefined
            ? String(record.id) : String(record);
    }

    // --- tools: always there, no permission ---
    global.oblaro = {
        apiVersion: host.apiVersion(),
        permissions: permissions,
        lib: {
            load: function (name) { host.libLoad(String(name)); },
            available: function () { return j(host.libAvailable()); }
        },
        zip: {
            create: function () {
                var handle = host.zipCreate();
                var zip = {
                    add: function (name, content) {
                        if (typeof content === 'string') {
                            host.zipAddText(handle, String(name), content);
                        } else {
                            host.zipAddBytes(handle, String(name), content);
                        }
                        return zip;
                    },
                    toBytes: function () { return host.zipToBytes(handle); }
                };
                return zip;
            }
        },
        progress: function (fraction, message) {
            host.progress(Number(fraction) || 0, message === undefined || message === null ? null : String(message));
        },
        base64: {
            encode: function (bytes) { return host.base64Encode(bytes); },
            decode: function (text) { return host.base64Decode(String(text)); }
        }
    };

    // --- oblaro.case: the open case's records. Every collection has the same verbs:
    // all() for top-level records, get(record) for one (or null), for<Parent>(record)
    // for a parent's ---
    if (granted('case:read')) {
        global.oblaro.case = {
            info: function () { return j(host.caseInfo()); },
            get: function (record) { return j(host.caseGet(ref(record))); },
            depositions: {
                all: function () { return j(host.caseDepositionsAll()); },
                get: function (record) { return j(host.caseDepositionsGet(ref(record))); }
            },
            segments: {
                get: function (record) { return j(host.caseSegmentsGet(ref(record))); },
                forDeposition: function (deposition) { return j(host.caseSegmentsForDeposition(ref(deposition))); }
            },
            designations: {
                all: function () { return j(host.caseDesignationsAll()); },
                get: function (record) { return j(host.caseDesignationsGet(ref(record))); },
                forDeposition: function (deposition) { return j(host.caseDesignationsForDeposition(ref(deposition))); },
                forScript: function (script) { return j(host.caseDesignationsForScript(ref(script))); }
            },
            scripts: {
                all: function () { return j(host.caseScriptsAll()); },
                get: function (record) { return j(host.caseScriptsGet(ref(record))); }
            },
            scenes: {
                get: function (record) { return j(host.caseScenesGet(ref(record))); },
                forScript: function (script) { return j(host.caseScenesForScript(ref(script))); },
                forDeposition: function (deposition) { return j(host.caseScenesForDeposition(ref(deposition))); }
            },
            documents: {
                all: function () { return j(host.caseDocumentsAll()); },
                get: function (record) { return j(host.caseDocumentsGet(ref(record))); }
            },
            pages: {
                get: function (record) { return j(host.casePagesGet(ref(record))); },
                forDocument: function (document) { return j(host.casePagesForDocument(ref(document))); }
            },
            clips: {
                all: function () { return j(host.caseClipsAll()); },
                get: function (record) { return j(host.caseClipsGet(ref(record))); },
                forSegment: function (segment) { return j(host.caseClipsForSegment(ref(segment))); }
            },
            highlighters: {
                all: function () { return j(host.caseHighlightersAll()); }
            },
            missingMedia: function () { return j(host.caseMissingMedia()); },
            find: function (query, options) {
                return j(host.caseFind(String(query === undefined || query === null ? '' : query),
                    options === undefined || options === null ? null : JSON.stringify(options)));
            }
        };
    }

    if (granted('media:read')) {
        // --- oblaro.media: the files behind the records, and what is read out of them ---
        global.oblaro.media = {
            file: function (record) { return j(host.mediaFile(ref(record))); },
            bytes: function (record) { return host.mediaBytes(ref(record)); },
            read: function (record, offset, length) {
                return host.mediaRead(ref(record), Number(offset) || 0, Number(length) || 0);
            },
            transcript: function (record) { return j(host.mediaTranscript(ref(record))); },
            transcriptLines: function (designation) { return j(host.mediaTranscriptLines(ref(designation))); }
        };

        // --- oblaro.imaging: pictures of records ---
        global.oblaro.imaging = {
            render: function (record, options) {
                var info = j(host.imagingRender(ref(record),
                    options === undefined || options === null ? null : JSON.stringify(options)));
                return { bytes: host.imagingTakeBytes(), width: info.width, height: info.height, format: info.format };
            }
        };
    }

    if (granted('ffmpeg:run')) {
        global.oblaro.ffmpeg = {
            run: function (record, args, outputFilename) {
                var list = Array.isArray(args) ? args.map(String) : [];
                return j(host.ffmpegRun(ref(record), JSON.stringify(list), String(outputFilename)));
            }
        };
    }

    if (granted('output:write')) {
        global.oblaro.output = {
            save: function (filename, bytes, open) { return host.outputSave(filename, bytes, !!open); },
            saveText: function (filename, text, open) { return host.outputSaveText(filename, String(text), !!open); }
        };
    }
})(globalThis);";
}
