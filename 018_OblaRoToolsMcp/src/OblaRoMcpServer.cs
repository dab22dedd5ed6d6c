using System.Globalization;
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;

using Microsoft.Extensions.Logging;

using ModelContextProtocol;
using ModelContextProtocol.Protocol;
using ModelContextProtocol.Server;

namespace OblaRo.Tools.Mcp;

/// <summary>
/// The MCP face of OblaRo: the tools an assistant sees and how calls reach the running app through the
/// named pipe's framed-JSON protocol. Tools appear when they exist — listing tools asks OblaRo what it
/// exposes right now (Describe), the habit of a client that caches the list. Anything calls pass through
/// is logged by OblaRo itself, in the app folder's Extensions/_oblaro/mcp-calls.log.
/// </summary>
public sealed class OblaRoMcpServer : IAsyncDisposable
{
    /// <summary>How long connecting waits for a running OblaRo to answer — short, so a tool call fails fast when there is no app.</summary>
    static readonly TimeSpan ConnectTimeout = TimeSpan.FromSeconds(2);
    /// <summary>How often the background watcher notices OblaRo starting or stopping, and when it parks an idle connection.</summary>
    static readonly TimeSpan WatchInterval = TimeSpan.FromSeconds(2);
    /// <summary>How long to wait before connecting again after an answer that could not be read, doubled after each failure, up to <see cref="MaxBackoff"/>.</summary>
    static readonly TimeSpan FirstBackoff = TimeSpan.FromSeconds(2);
    /// <summary>The longest the wait gets.</summary>
    static readonly TimeSpan MaxBackoff = TimeSpan.FromSeconds(60);
    /// <summary>
    /// How long the held connection may sit unused before it is let go. The next call reconnects and
    /// reports that a new session started.
    /// </summary>
    public static readonly TimeSpan DefaultIdleTimeout = TimeSpan.FromMinutes(15);

    /// <summary>The earliest time the next connection attempt is made after a failed one.</summary>
    public DateTime RetryAfter => _retryAfter;

    /// <summary>The major version of the extension API this build speaks; a different JavaScript surface is another tool set, not a patch.</summary>
    public const int SupportedApiMajor = 1;

    public const string StatusTool = "oblaro_status";
    public const string DocsTool = "oblaro_api_docs";
    public const string EvalTool = "oblaro_eval";
    /// <summary>URI-scheme resources carry the API surface and its guide: the same text the API docs tool returns.</summary>
    public const string TypingsUri = "oblaro://api/typings";
    public const string GuideUri = "oblaro://api/guide";

    const string SummaryToolName = "case_summary";

    const string Instructions =
        "OblaRo is trial presentation software; this server reaches the case open in the running app through " +
        "OblaRo's extension API, read-only plus files written into the case's reports folder. Start with " +
        $"{StatusTool} (it reports the case's counts). The first call that reads a case in a newly started " +
        $"OblaRo ({StatusTool} included) waits while OblaRo asks the user to allow this assistant: before such a " +
        "call, or when one is slow to answer, tell the user to look for that prompt in OblaRo. A refusal is " +
        "reported as such; OblaRo not running is reported as not reachable, so retry after the user starts it. " +
        "Users name records by barcode (DX100 is a document, DX100.3 its third page, DEP1 a deposition); " +
        "never show an id. The list_* tools are paged (limit, offset, query) and return compact rows; " +
        "full: true gives the extension API's whole records. find_records locates a record by a fragment of " +
        "its barcode, name, deponent or file name. get_transcript gives a designation's lines as text, " +
        "or a page range of a deposition. Use oblaro_eval for anything composed - but read " +
        $"{DocsTool} before writing code: the sandbox is plain synchronous JavaScript, not Node and not a " +
        "browser, with pdf-lib, xlsx, papaparse and dayjs bundled. In oblaro_eval, variables persist across " +
        "calls and every call has its own allocation budget, so build a big report over several calls (keep " +
        "the document in a variable). Results are cut at 64 KB (whole items of a list first, with a note), so " +
        "write reports to files (oblaro.output.save) and return the path. For pictures in a PDF render as jpeg " +
        "and embed with embedJpg. Untuned designations have isStartTuned and isStopTuned both false; " +
        "counter-designations are told by their highlighter's description (the compact row's 'highlighter').";

    readonly PipeClient _pipe;
    readonly ILoggerFactory? _loggerFactory;
    readonly Implementation _serverInfo;
    readonly SemaphoreSlim _connectGate = new(1, 1);
    readonly TimeSpan _idleTimeout;
    McpServer? _server;
    AppDescription? _app;
    bool _wasServingApp;
    TimeSpan _backoff = FirstBackoff;
    DateTime _retryAfter = DateTime.MinValue;
    AppDescription? _lastApp;
    string? _reconnectNote;
    /// <summary>
    /// Starts at construction, so the idle clock counts from startup until the first call.
    /// </summary>
    long _lastActivityTicks = DateTime.UtcNow.Ticks;
    /// <summary>The held connection was let go for being idle. The last description is kept.</summary>
    volatile bool _parked;

    public OblaRoMcpServer(PipeClient pipe, string version, ILoggerFactory? loggerFactory = null,
        TimeSpan? idleTimeout = null)
    {
        _pipe = pipe;
        _loggerFactory = loggerFactory;
        _idleTimeout = idleTimeout ?? DefaultIdleTimeout;
        _serverInfo = new Implementation { Name = "oblaro", Title = "OblaRo", Version = version };
    }

    /// <summary>The last description of the app, if one was read.</summary>
    public AppDescription? App => _pipe.IsConnected ? _app : null;

    /// <summary>
    /// True while the connection has been let go for being idle: the pipe still exists, nobody holds it,
    /// so the next call reconnects transparently and announces a new session.
    /// </summary>
    public bool IsParked => _parked;

    /// <summary>Builds the server's options.</summary>
    public McpServerOptions BuildOptions() => new()
    {
        ServerInfo = _serverInfo,
        ServerInstructions = Instructions,
        Capabilities = new ServerCapabilities
        {
            Tools = new ToolsCapability { ListChanged = true },
            Resources = new ResourcesCapability { ListChanged = true }
        },
        Handlers = new McpServerHandlers
        {
            ListToolsHandler = (_, ct) => ListToolsAsync(ct),
            CallToolHandler = (request, ct) => CallToolAsync(request.Params?.Name ?? "", request.Params?.Arguments, ct),
            ListResourcesHandler = (_, ct) => ListResourcesAsync(ct),
            ReadResourceHandler = (request, ct) => ReadResourceAsync(request.Params?.Uri ?? "", ct),
        },
    };

    /// <summary>
    /// Serves MCP over the given transport until it closes (the client hung up) or the host cancels.
    /// </summary>
    public async Task RunAsync(ITransport transport, CancellationToken cancellationToken)
    {
        await using var server = McpServer.Create(transport, BuildOptions(), _loggerFactory);
        _server = server;
        // This is read lazily because ClientInfo is known only after the client's initialize,
        // which happens inside server.RunAsync.
        _pipe.ClientNameProvider = () => server.ClientInfo?.Name;
        // A background watcher turns an app starting or stopping into a tools-changed notification, so a
        // client that refreshes its list on notifications sees the surface appear without being asked — a
        // client that caches the list still picks it up on its next listing.
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        var watcher = WatchAppAsync(linked.Token);
        try
        {
            await server.RunAsync(cancellationToken);
        }
        finally
        {
            // The watcher is stopped and awaited before _server is cleared, so it cannot notify
            // through a disposed server.
            linked.Cancel();
            try { await watcher; }
            catch (OperationCanceledException) { }
            _server = null;
        }
    }

    /// <summary>
    /// Connects to the running app and describes it; null when it cannot be reached. After an answer
    /// that could not be read, attempts are rate-limited with backoff, so every tool call does not pay
    /// the full connect again.
    /// </summary>
    public async Task<AppDescription?> EnsureAppAsync(CancellationToken cancellationToken)
    {
        // One gate serializes connecting for the watcher, tool calls, listings and parking. Two
        // callers never connect or describe the same pipe at once.
        await _connectGate.WaitAsync(cancellationToken);
        try
        {
            // Fast path: a held and described connection is reused without touching the pipe.
            if (_pipe.IsConnected && _app is not null)
                return _app;
            // Only the unreadable-answer path sets _retryAfter. A refusal, a failed connect or a
            // lost pipe does not rate-limit, so the next trigger tries at once.
            if (DateTime.UtcNow < _retryAfter)
                return null;

            if (!await _pipe.TryConnectAsync(ConnectTimeout, cancellationToken))
            {
                // A connect that timed out leaves no description, so App and the watcher see the
                // app as absent.
                _app = null;
                return null;
            }
            try
            {
                _app = await _pipe.DescribeAsync(cancellationToken);
                // This must run before _parked is cleared below, because the note reads it
                // to tell an idle release from any other reconnect. Comparing against _lastApp,
                // not _app, keeps a description that was dropped on close or loss.
                _reconnectNote = ReconnectNote(_lastApp, _app, _parked ? _idleTimeout : null);
                // Updated only after a successful describe, so the next note compares against the
                // last instance and case the assistant actually saw.
                _lastApp = _app;
                _parked = false;
                _backoff = FirstBackoff;
                Touch();
            }
            catch (PipeRequestException)
            {
                // We spoke to OblaRo and it refused: close, and let the caller report the refusal.
                await _pipe.CloseAsync();
                _app = null;
                throw;
            }
            catch (IOException)
            {
                // Lost the server between connect and describe; the next trigger reconnects.
                _app = null;
                return null;
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // OblaRo answered but the answer could not be read: close, and wait before trying again.
                await _pipe.CloseAsync();
                _app = null;
                // The deadline is set before the doubling below, so the first unreadable answer
                // waits 2 s, not 4 s. The log line reports the same wait that was applied.
                _retryAfter = DateTime.UtcNow + _backoff;
                Console.Error.WriteLine(
                    $"oblaro-mcp: OblaRo answered on pipe '{_pipe.PipeName}' but the answer could not be read " +
                    $"({ex.GetType().Name}: {ex.Message}); trying again in {_backoff.TotalSeconds:0} s.");
                // Doubles the wait for the next failure and caps it at MaxBackoff. The series runs
                // 2, 4, 8, 16, 32, then 60 s for every later failure. A successful describe (above)
                // resets it to FirstBackoff.
                _backoff = TimeSpan.FromTicks(Math.Min(_backoff.Ticks * 2, MaxBackoff.Ticks));
                return null;
            }
            return _app;
        }
        finally
        {
            _connectGate.Release();
        }
    }

    /// <summary>
    /// Reconciles the published tool surface with the pipe every <see cref="WatchInterval"/>, so OblaRo
    /// appearing or leaving is noticed. Connecting on a sign of the pipe (never in its absence) means a
    /// client that polls on its own schedule finds the app already described on its first listing.
    /// </summary>
    async Task WatchAppAsync(CancellationToken cancellationToken)
    {
        while (!cancellationToken.IsCancellationRequested)
        {
            try
            {
                var serving = _pipe.IsConnected && _app is not null;
                // Parking precedes the surface test below, so an idle connection is let go first.
                if (serving && IsIdle) { await ParkAsync(cancellationToken); serving = _pipe.IsConnected && _app is not null; }
                if (_parked)
                {
                    // Parked: the surface depends on there being a pipe, not a held connection; the
                    // next call reconnects.
                    serving = _pipe.IsPipePresent();
                    // If the pipe itself is gone, the parked state ends. A later appearance then
                    // goes through EnsureAppAsync, and its note compares instances without the
                    // idle wording.
                    if (!serving) _parked = false;
                }
                else if (!serving && _pipe.IsPipePresent())
                {
                    // A refusal here must not leave the loop. The surface is simply treated as
                    // absent until a call or a later tick succeeds.
                    try { serving = await EnsureAppAsync(cancellationToken) is not null; }
                    catch (PipeRequestException) { serving = false; }
                }
                // Notifications go out only on a transition, so a steady state sends nothing every
                // 2 s.
                if (serving != _wasServingApp)
                {
                    _wasServingApp = serving;
                    await NotifyToolsChangedAsync(cancellationToken);
                }
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception) { }
            // The delay sits outside the try, so cancellation raised here leaves the loop and is
            // absorbed by RunAsync's await of the watcher.
            await Task.Delay(WatchInterval, cancellationToken);
        }
    }

    void Touch() => Volatile.Write(ref _lastActivityTicks, DateTime.UtcNow.Ticks);

    bool IsIdle => DateTime.UtcNow.Ticks - Volatile.Read(ref _lastActivityTicks) >= _idleTimeout.Ticks;

    /// <summary>
    /// Releases the held connection because it has been unused for longer than the idle timeout.
    /// Re-tested under the connect gate, so a call that arrived in the meantime keeps the connection.
    /// </summary>
    async Task ParkAsync(CancellationToken cancellationToken)
    {
        await _connectGate.WaitAsync(cancellationToken);
        try
        {
            // The check is repeated under the gate. A call that touched the clock or reconnected
            // meanwhile keeps its connection, and a connection that is already closed is not
            // marked parked.
            if (!IsIdle || !_pipe.IsConnected)
                return;
            await _pipe.CloseAsync();
            _app = null;
            // The last description stays in _lastApp, so listings keep showing the tools and the
            // next reconnect can say it was an idle release.
            _parked = true;
        }
        finally
        {
            _connectGate.Release();
        }
    }

    async Task NotifyToolsChangedAsync(CancellationToken cancellationToken)
    {
        if (_server is not { } server)
            return;
        try
        {
            await server.SendNotificationAsync(NotificationMethods.ToolListChangedNotification, cancellationToken);
            await server.SendNotificationAsync(NotificationMethods.ResourceListChangedNotification, cancellationToken);
        }
        catch (Exception)
        {
            // The client may have gone away between notifications.
        }
    }

    /// <summary>
    /// A first description is the assistant's first knowledge of the app, not a reconnect; a changed
    /// instance is. Human text, single \n, prefixed onto whatever a later call returns.
    /// </summary>
    static string? ReconnectNote(AppDescription? before, AppDescription after, TimeSpan? idleFor)
    {
        if (before is null)
            return null;
        // The checks go from most to least drastic: restart, then case change, then idle release,
        // then a generic reconnect. Only the first matching reason is reported, even when several
        // apply.
        if (before.InstanceId != after.InstanceId)
            return "OblaRo was restarted since the last call: this is a new session, variables set in oblaro_eval are gone.";
        if (before.CaseName != after.CaseName)
            return $"The open case changed from '{before.CaseName ?? "none"}' to '{after.CaseName ?? "none"}': this is a new session, variables set in oblaro_eval are gone.";
        if (idleFor is { } idle)
            return "The connection to OblaRo was let go after " + idle.TotalMinutes.ToString("0.#", CultureInfo.InvariantCulture) +
                   " minutes without a call and is re-established now: this is a new session, variables set in oblaro_eval are gone.";
        return "The connection to OblaRo was re-established: this is a new session, variables set in oblaro_eval are gone.";
    }

    /// <summary>
    /// The pipe is gone: drop the description, announce it once.
    /// </summary>
    void AppLost()
    {
        _app = null;
        if (_wasServingApp)
        {
            _wasServingApp = false;
            // Fire and forget: the notification swallows its own failures.
            _ = NotifyToolsChangedAsync(CancellationToken.None);
        }
    }

    async ValueTask<ListToolsResult> ListToolsAsync(CancellationToken cancellationToken)
    {
        var tools = new List<Tool> { StatusToolDefinition() };
        // Describe with the app's own answer, when there is one to read: listing is a client's
        // discovery moment, the first place its knowledge of the app refreshes after it started.
        var app = await DescribedAppAsync(cancellationToken);
        // The full surface appears only when the major version matches. Otherwise, or with no app,
        // the status tool is listed alone.
        if (app is { ApiMajor: SupportedApiMajor } )
        {
            tools.Add(DocsToolDefinition());
            tools.AddRange(app.Tools.Select(tool => new Tool
            {
                Name = tool.Name,
                Description = tool.Description,
                InputSchema = tool.InputSchema,
            }));
            tools.Add(EvalToolDefinition());
            // The watcher learns that this surface was already published, so it does not send a
            // change notification for it again.
            _wasServingApp = true;
        }
        return new ListToolsResult { Tools = tools };
    }

    async Task<AppDescription?> DescribedAppAsync(CancellationToken cancellationToken)
    {
        // While parked, listings reuse the last description instead of reconnecting. A client that
        // polls the list does not reset the idle release, and the surface stays published. Only a
        // tool call reconnects.
        if (_parked && _lastApp is { } app) return app;
        try { return await EnsureAppAsync(cancellationToken); }
        catch (PipeRequestException) { return null; }
    }

    static Tool StatusToolDefinition() => new()
    {
        Name = StatusTool,
        Description =
            "Whether OblaRo is running and reachable, which case is open, the extension API version, " +
            "the permissions this session has and the tools available. Call this first, and again when a " +
            "call reports that OblaRo is not connected. The first time an assistant reads a case in a " +
            "newly started OblaRo, OblaRo asks the user to allow it, and the call waits for that answer.",
        InputSchema = EmptySchema(),
    };

    static Tool DocsToolDefinition() => new()
    {
        Name = DocsTool,
        Description =
            "The OblaRo extension API for oblaro_eval: the TypeScript typings of the oblaro.* object and the " +
            "rules of the sandbox (plain JavaScript in Jint — synchronous calls, no Node, no browser, no " +
            "timers; pdf-lib, xlsx, papaparse and dayjs bundled). Read it before writing code for " +
            "oblaro_eval. Also available as the resources oblaro://api/typings and oblaro://api/guide.",
        InputSchema = EmptySchema(),
    };

    static Tool EvalToolDefinition() => new()
    {
        Name = EvalTool,
        Description =
            "Run JavaScript in a persistent session inside OblaRo against the open case, through the extension " +
            "API (the global 'oblaro'): the tool for anything the typed tools do not cover, and for composing " +
            "results (join collections, filter, build a PDF with pdf-lib, save it with oblaro.output.save). " +
            "Variables persist between calls, like a console. The value of the last expression comes back as " +
            "JSON (cut at 64 KB — write large results to a file with oblaro.output and return the path), with the console output. " +
            "Call oblaro_api_docs first: the sandbox is not Node and not a browser.",
        InputSchema = ToElement(new JsonObject
        {
            ["type"] = "object",
            ["properties"] = new JsonObject
            {
                ["code"] = new JsonObject
                {
                    ["type"] = "string",
                    ["description"] =
                        "The JavaScript to run. The last expression's value is the result; use 'var', 'function' and 'return' as in a console, no 'import' or 'require'.",
                },
            },
            ["required"] = new JsonArray("code"),
            ["additionalProperties"] = false,
        }),
    };

    static JsonElement EmptySchema() => ToElement(new JsonObject
    {
        ["type"] = "object",
        ["properties"] = new JsonObject(),
        ["additionalProperties"] = false,
    });

    /// <summary>A JSON node to the element type the tool definitions carry.</summary>
    static JsonElement ToElement(JsonNode node)
    {
        // The element must be cloned because the document that owns it is disposed when this
        // method returns.
        using var document = JsonDocument.Parse(node.ToJsonString());
        return document.RootElement.Clone();
    }

    /// <summary>
    /// Wraps a tool invocation so the server records when the client spoke last — the clock the idle
    /// release reads, so a conversation in progress never has its connection taken away under it.
    /// </summary>
    async ValueTask<CallToolResult> CallToolAsync(string name, IDictionary<string, JsonElement>? arguments,
        CancellationToken cancellationToken)
    {
        // The clock is touched both before and after the call. A long eval is not counted as idle
        // while it runs, and the idle period starts from when it finished.
        Touch();
        try { return await CallToolCoreAsync(name, arguments, cancellationToken); }
        finally { Touch(); }
    }

    async ValueTask<CallToolResult> CallToolCoreAsync(string name, IDictionary<string, JsonElement>? arguments,
        CancellationToken cancellationToken)
    {
        try
        {
            if (name == StatusTool)
                return Text(await StatusAsync(cancellationToken));

            AppDescription? app;
            try { app = await EnsureAppAsync(cancellationToken); }
            catch (PipeRequestException ex) { return Failure(ex.Message); }

            if (app is null)
                return Failure(NotReachable());
            if (app.ApiMajor != SupportedApiMajor)
                return Failure(ApiMismatchMessage(app));
            if (name == DocsTool)
                return Text(BuildDocs(app));

            RunResult result;
            try
            {
                if (name == EvalTool)
                {
                    // A missing, non-string or blank code argument is turned away with a message
                    // rather than sent to the sandbox.
                    var code = arguments is not null && arguments.TryGetValue("code", out var codeElement)
                               && codeElement.ValueKind == JsonValueKind.String
                        ? codeElement.GetString()
                        : null;
                    if (string.IsNullOrWhiteSpace(code))
                        return Failure("oblaro_eval needs 'code'.");
                    result = await _pipe.EvalAsync(code, cancellationToken);
                }
                else if (app.Tools.Any(t => t.Name == name))
                {
                    // Only tools named in the current description are forwarded. Anything else
                    // falls to the "No tool named" reply.
                    result = await _pipe.InvokeAsync(name, ToJsonNode(arguments), cancellationToken);
                }
                else
                {
                    return Failure($"No tool named '{name}'. Call {StatusTool} for the tools available.");
                }
            }
            catch (PipeRequestException ex)
            {
                return Failure(ex.Message);
            }
            catch (IOException ex)
            {
                // The pipe broke under the call: the next call reconnects and starts a new session.
                AppLost();
                return Failure($"The connection to OblaRo was lost ({ex.Message}): " +
                               "OblaRo was closed or restarted, or its integration was turned off. " +
                               $"Call {StatusTool}; the next call reconnects and starts a new session, " +
                               "so variables set in oblaro_eval are gone.");
            }
            // This must run before shaping, so a case change reported by this very call already
            // shows in later status and notes.
            NoteCase(result);
            var shaped = ToResult(result, name);
            // The reconnect note is consumed by the first call that gets a shaped result,
            // including an error result from the app. Failures returned earlier leave it pending
            // for the next call.
            if (_reconnectNote is { } note)
            {
                _reconnectNote = null;
                shaped.Content.Insert(0, new TextContentBlock { Text = note });
            }
            return shaped;
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            // Any other failure becomes an error result, so the client gets text instead of a
            // broken protocol reply. Cancellation is rethrown above so the host still sees it.
            return Failure($"oblaro-mcp failed: {ex.Message}");
        }
    }

    /// <summary>
    /// Connects like <see cref="EnsureAppAsync"/>, then reads the description of a held connection again,
    /// so the status reports the app as it is now. A pipe that broke meanwhile is dropped and reconnected.
    /// </summary>
    async Task<AppDescription?> RefreshAppAsync(CancellationToken cancellationToken)
    {
        var app = await EnsureAppAsync(cancellationToken);
        if (app is null || !_pipe.IsConnected)
            return app;
        try
        {
            // The description is read again even on a held connection, so the status shows the
            // current case and permissions. This path does not touch _lastApp or the reconnect
            // note.
            _app = await _pipe.DescribeAsync(cancellationToken);
            return _app;
        }
        catch (IOException)
        {
            // The pipe went after the connect: drop the stale description and connect once more.
            AppLost();
            // This is a single retry. A refusal thrown here reaches StatusAsync like any other.
            return await EnsureAppAsync(cancellationToken);
        }
    }

    /// <summary>A call reports whether a case is open and which one: keep the description in step with it.</summary>
    void NoteCase(RunResult result)
    {
        // A null IsCaseOpen means the result says nothing about the case, and the description is
        // left alone.
        if (_app is null || result.IsCaseOpen is not { } open) return;
        if (open != _app.IsCaseOpen || result.CaseName != _app.CaseName)
        {
            _app = _app with { IsCaseOpen = open, CaseName = result.CaseName };
            // _lastApp moves with the case, so a later reconnect to the same case is not reported
            // as a case change.
            _lastApp = _app;
        }
    }

    async Task<string> StatusAsync(CancellationToken cancellationToken)
    {
        AppDescription? app;
        try { app = await RefreshAppAsync(cancellationToken); }
        catch (PipeRequestException ex) { return $"OblaRo is running but refused: {ex.Message} Ask the user to allow it in OblaRo (the prompt appears at the first call that reads a case) and try again."; }

        if (app is null)
            return $"{NotReachable()} Only this tool is available until it is; the others appear by themselves " +
                   $"when OblaRo is reachable (pipe '{_pipe.PipeName}').";

        var text = new System.Text.StringBuilder();
        // The status also consumes the note, so a reconnect is announced exactly once, by
        // whichever call comes first.
        if (_reconnectNote is { } note)
        {
            _reconnectNote = null;
            text.Append(note).Append('\n');
        }
        text.Append($"Connected to {app.AppName} {app.AppVersion} (extension API {app.ApiVersion}).\n");
        // On a major mismatch the status stops after the version line, matching the surface that
        // then offers only the status tool.
        if (app.ApiMajor != SupportedApiMajor)
        {
            text.Append(ApiMismatchMessage(app)).Append('\n');
            return text.ToString();
        }
        if (!app.IsCaseOpen)
        {
            text.Append("No case is open; every case call will fail until the user opens one.\n");
        }
        else
        {
            text.Append($"Open case: {app.CaseName}\n");
            // Counts are asked for only when the app offers the summary tool. Its failure is
            // reported inline and the rest of the status still follows.
            if (app.Tools.Any(t => t.Name == SummaryToolName))
            {
                try
                {
                    var summary = await _pipe.InvokeAsync(SummaryToolName, null, cancellationToken);
                    if (!summary.IsError)
                        text.Append($"Counts: {summary.Output}\n");
                    else
                        text.Append($"Counts unavailable: {summary.Output}\n");
                }
                catch (PipeRequestException ex)
                {
                    text.Append($"{ex.Message}\n");
                }
                catch (IOException ex)
                {
                    // The status goes on from the description already read, so permissions and
                    // tools below still reflect it.
                    AppLost();
                    text.Append($"The connection to OblaRo was lost while counting ({ex.Message}).\n");
                }
            }
        }
        text.Append($"Permissions of this session: {string.Join(", ", app.Permissions)}.\n");
        text.Append($"Tools: {string.Join(", ", app.Tools.Select(t => t.Name))}, {EvalTool}, {DocsTool}.\n");
        text.Append("Lists are paged (limit, offset, query) and compact (full: true for whole records); results are cut at 64 KB, whole items first. ");
        text.Append($"Variables set in {EvalTool} persist across calls in this session, and each call has its own allocation budget: spread a big report over several calls. ");
        text.Append("Users refer to records by barcode (DX100, DEP1); the id field is internal. ");
        text.Append("Every call is logged by OblaRo in the Extensions folder (_oblaro/mcp-calls.log).");
        return text.ToString();
    }

    static string NotReachable()
        => "OblaRo is not reachable: it is not running, still starting up, or Settings > Advanced > " +
           "Experimental Features > Extensions > MCP Server is off. Start OblaRo (and open the case), then try again.";

    static string ApiMismatchMessage(AppDescription app)
        => $"This oblaro-mcp speaks extension API {SupportedApiMajor}.x, but {app.AppName} reports API {app.ApiVersion}. " +
           "Update the one that is older (the sidecar ships with OblaRo: the assistant picks the new one up from the app folder). " +
           $"Until then only {StatusTool} works.";

    /// <summary>The API docs shown to models: the typings and guide the app reported, plus the sandbox rules.</summary>
    public static string BuildDocs(AppDescription app)
    {
        var text = new System.Text.StringBuilder();
        text.Append("# OblaRo extension API ").Append(app.ApiVersion).Append(" — for oblaro_eval\n\n");
        text.Append("Code runs in a persistent sandboxed session inside OblaRo with the global `oblaro` (permissions: ")
            .Append(string.Join(", ", app.Permissions)).Append("). Every call is synchronous and returns plain objects. ")
            .Append("The last expression's value is the tool's result (JSON, cut at 64 KB): put large output in a file with `oblaro.output.save` / `saveText` and return the path.\n\n");

        // The extended guide carries the sandbox rules and the pitfalls; fold in just those sections.
        if (Section(app.Guide, "## The sandbox") is { } sandbox)
            text.Append(sandbox).Append("\n\n");
        if (Section(app.Guide, "## Things that are easy to get wrong") is { } pitfalls)
            text.Append(pitfalls).Append("\n\n");

        // Trailing whitespace is trimmed, so the closing fence always sits on its own line right
        // after the typings.
        text.Append("## Typings (oblaro.d.ts)\n\n```ts\n").Append(app.Typings.TrimEnd()).Append("\n```\n");
        return text.ToString();
    }

    /// <summary>A markdown section of the guide: from its heading to the next '## ' heading.</summary>
    static string? Section(string guide, string heading)
    {
        // A heading followed by "\n" is looked for first, then one followed by "\r\n". An exact
        // heading must stand on its own line, so a longer heading that starts with the same words
        // is not matched.
        var start = guide.IndexOf(heading + "\n", StringComparison.Ordinal);
        if (start < 0) start = guide.IndexOf(heading + "\r\n", StringComparison.Ordinal);
        if (start < 0) return null;
        // The search starts past the heading itself. For "## A\ntext\n## B" the section is "##
        // A\ntext", trimmed.
        var end = guide.IndexOf("\n## ", start + heading.Length, StringComparison.Ordinal);
        // With no later heading, the section runs to the end of the guide.
        return (end < 0 ? guide[start..] : guide[start..end]).Trim();
    }

    /// <summary>
    /// Shapes what a call returned. Text results pass through with the console appended; an image result
    /// becomes an MCP image block with its size and the console as a caption; a path-valued result becomes
    /// a link to the saved file with a line naming it.
    /// </summary>
    public static CallToolResult ToResult(RunResult result, string tool)
    {
        var blocks = new List<ContentBlock>();
        // Each console entry becomes "Level: Message" on its own line, under a blank line and
        // "console:". With no entries nothing is added.
        var console = result.Console.Count == 0
            ? ""
            : "\n\nconsole:\n" + string.Join("\n", result.Console.Select(c => c.Level + ": " + c.Message));

        // An error result carries only the message and console, whatever the result kind says.
        if (result.IsError)
        {
            blocks.Add(new TextContentBlock { Text = $"{tool} failed: {result.Output}{console}" });
            return new CallToolResult { Content = blocks, IsError = true };
        }

        switch (result.ResultKind)
        {
            // An Image result without a base64 string falls through to the plain-text shaping
            // below.
            case "Image" when TryParseObject(result.Output) is { } image
                              && image["base64"]?.GetValue<string>() is { } data:
            {
                // The format becomes the mime subtype, so "jpeg" gives image/jpeg. A result
                // without one is taken as png.
                var format = image["format"]?.GetValue<string>() ?? "png";
                blocks.Add(ImageContentBlock.FromBytes(Convert.FromBase64String(data), $"image/{format}"));
                blocks.Add(new TextContentBlock
                {
                    Text = string.Create(CultureInfo.InvariantCulture, $"{image["width"]} × {image["height"]} {format}") + console,
                });
                return new CallToolResult { Content = blocks };
            }
            case "Path":
            {
                string? path = null;
                try
                {
                    using var doc = JsonDocument.Parse(result.Output);
                    // Only a JSON string counts as a path. Any other value, or text that does not
                    // parse, falls through to plain text.
                    path = doc.RootElement.ValueKind == JsonValueKind.String
                        ? doc.RootElement.GetString()
                        : null;
                }
                catch (JsonException)
                {
                }
                if (path is not null)
                {
                    // The path goes into a file URI. The link's name is the file name alone, and
                    // an unknown extension gives no mime type.
                    blocks.Add(new ResourceLinkBlock { Uri = new Uri(path).AbsoluteUri, Name = Path.GetFileName(path), MimeType = MimeTypeOf(path) });
                    blocks.Add(new TextContentBlock { Text = $"Saved {path}{console}" });
                    return new CallToolResult { Content = blocks };
                }
                break;
            }
        }

        var text = PlainText(result.Output)
            + (result.IsTruncated
                ? "\n\n(CUT at 64 KB: the JSON above is incomplete. " +
                  "Narrow the call — one deposition or one designation list — or use oblaro_eval to select " +
                  "only the records and fields you need, or write the whole result to a file with oblaro.output.saveText and return the path.)"
                : "")
            + console;
        blocks.Add(new TextContentBlock { Text = text });
        return new CallToolResult { Content = blocks };
    }

    /// <summary>A large JSON string goes out as its text, not as quoted JSON (which reads as `\n` escapes and burns tokens).</summary>
    internal static string PlainText(string output)
    {
        // Only text that could be a JSON string is parsed. Objects, arrays, numbers and anything
        // shorter than two characters pass through untouched.
        if (output.Length < 2 || output[0] != '"') return output;
        try
        {
            using var doc = JsonDocument.Parse(output);
            // "\"a\\nb\"" becomes a, a real line break, then b. Text that does not parse as a
            // string comes back unchanged.
            return doc.RootElement.ValueKind == JsonValueKind.String ? doc.RootElement.GetString() ?? output : output;
        }
        catch (JsonException)
        {
            return output;
        }
    }

    static JsonObject? TryParseObject(string json)
    {
        try { return JsonNode.Parse(json) as JsonObject; }
        catch (JsonException) { return null; }
    }

    /// <summary>A resource link's mime type, for the formats output.save writes; null means unknown.</summary>
    static string? MimeTypeOf(string path) => Path.GetExtension(path).ToLowerInvariant() switch
    {
        ".pdf" => "application/pdf",
        ".txt" => "text/plain",
        ".csv" => "text/csv",
        ".json" => "application/json",
        ".html" or ".htm" => "text/html",
        ".png" => "image/png",
        ".xlsx" => "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet",
        ".docx" => "application/vnd.openxmlformats-officedocument.wordprocessingml.document",
        ".pptx" => "application/vnd.openxmlformats-officedocument.presentationml.presentation",
        _ => null,
    };

    static CallToolResult Text(string text) => new()
    {
        Content = [new TextContentBlock { Text = text }],
    };

    static CallToolResult Failure(string text) => new()
    {
        Content = [new TextContentBlock { Text = text }],
        IsError = true,
    };

    /// <summary>
    /// Turns the client's structured arguments back into the JSON object the pipe sends.
    /// Null when there are none.
    /// </summary>
    static JsonNode? ToJsonNode(IDictionary<string, JsonElement>? arguments)
    {
        // With no arguments, null is sent, not an empty object.
        if (arguments is null)
            return null;
        var objectNode = new JsonObject();
        foreach (var (key, element) in arguments)
            objectNode[key] = JsonNode.Parse(element.GetRawText());
        return objectNode;
    }

    async ValueTask<ListResourcesResult> ListResourcesAsync(CancellationToken cancellationToken)
    {
        var resources = new List<Resource>();
        var app = await DescribedAppAsync(cancellationToken);
        if (app is { ApiMajor: SupportedApiMajor })
        {
            resources.Add(new Resource
            {
                Uri = TypingsUri,
                Name = "oblaro.d.ts",
                Description = "The OblaRo extension API, typed.",
                MimeType = "text/plain",
            });
            resources.Add(new Resource
            {
                Uri = GuideUri,
                Name = "CLAUDE.md",
                Description = "OblaRo's guide to writing code against the extension API.",
                MimeType = "text/markdown",
            });
        }
        return new ListResourcesResult { Resources = resources };
    }

    async ValueTask<ReadResourceResult> ReadResourceAsync(string uri, CancellationToken cancellationToken)
    {
        // Reading a resource with no reachable app is an MCP error, not an empty result.
        var app = await DescribedAppAsync(cancellationToken) ?? throw new McpException("OblaRo is not connected.");
        var text = uri switch
        {
            TypingsUri => app.Typings,
            GuideUri => app.Guide,
            _ => throw new McpException($"Unknown resource '{uri}'."),
        };
        return new ReadResourceResult
        {
            Contents =
            [
                new TextResourceContents { Uri = uri, MimeType = uri == GuideUri ? "text/markdown" : "text/plain", Text = text },
            ],
        };
    }

    public async ValueTask DisposeAsync()
    {
        // The pipe is disposed first, then the gate that guards connecting to it.
        await _pipe.DisposeAsync();
        _connectGate.Dispose();
    }
}
