using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace OblaRo.Tools.Mcp;

/// <summary>
/// The client end of OblaRo's pipe: one JSON object a line each way, one request at a time, each answer
/// matched to its request by id.
/// </summary>
public sealed class PipeClient(string pipeName) : IAsyncDisposable
{
    /// <summary>camelCase on the wire; null values are left out.</summary>
    static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    readonly SemaphoreSlim _requestGate = new(1, 1);
    NamedPipeClientStream? _stream;
    StreamReader? _reader;
    StreamWriter? _writer;
    long _nextId;

    public string PipeName { get; } = pipeName;

    /// <summary>The MCP client's name, sent with every request for OblaRo's consent prompt and logs.</summary>
    public Func<string?>? ClientNameProvider { get; set; }

    public bool IsConnected => _stream is { IsConnected: true };

    /// <summary>
    /// Whether OblaRo's end of the pipe exists, without connecting: a socket file in the temp folder, as
    /// .NET names it outside Windows (a rooted name is taken as the path itself).
    /// </summary>
    public bool IsPipePresent() => OperatingSystem.IsWindows()
        ? File.Exists(@"\\.\pipe\" + PipeName)
        : File.Exists(Path.IsPathRooted(PipeName) ? PipeName : Path.Combine(Path.GetTempPath(), "CoreFxPipe_" + PipeName));

    /// <summary>Connects unless connected; false when OblaRo does not answer within the timeout.</summary>
    public async Task<bool> TryConnectAsync(TimeSpan timeout, CancellationToken cancellationToken)
    {
        if (IsConnected)
            return true;
        await CloseAsync();
        var stream = new NamedPipeClientStream(".", PipeName, PipeDirection.InOut,
            PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
        try
        {
            await stream.ConnectAsync(timeout, cancellationToken);
        }
        catch (Exception ex) when (ex is TimeoutException or IOException or UnauthorizedAccessException)
        {
            await stream.DisposeAsync();
            return false;
        }
        _stream = stream;
        _reader = new StreamReader(stream, new UTF8Encoding(false));
        _writer = new StreamWriter(stream, new UTF8Encoding(false)) { AutoFlush = true, NewLine = "\n" };
        return true;
    }

    public async Task<AppDescription> DescribeAsync(CancellationToken cancellationToken)
        => (await RequestAsync("describe", null, cancellationToken)).Deserialize<AppDescription>(Json)
           ?? throw new InvalidDataException("OblaRo's description was empty.");

    public Task<RunResult> EvalAsync(string code, CancellationToken cancellationToken)
        => RunAsync("eval", new JsonObject { ["code"] = code }, cancellationToken);

    public Task<RunResult> InvokeAsync(string tool, JsonNode? arguments, CancellationToken cancellationToken)
    {
        var parameters = new JsonObject { ["tool"] = tool };
        if (arguments is not null)
            parameters["arguments"] = arguments.DeepClone();
        return RunAsync("invoke", parameters, cancellationToken);
    }

    async Task<RunResult> RunAsync(string method, JsonObject parameters, CancellationToken cancellationToken)
        => (await RequestAsync(method, parameters, cancellationToken)).Deserialize<RunResult>(Json)
           ?? throw new InvalidDataException($"OblaRo's answer to '{method}' was empty.");

    /// <summary>
    /// Sends one request and reads answers until the one with its id. An error answer throws
    /// <see cref="PipeRequestException"/>; a broken or closed pipe throws <see cref="IOException"/> and
    /// closes this end.
    /// </summary>
    async Task<JsonElement> RequestAsync(string method, JsonObject? parameters, CancellationToken cancellationToken)
    {
        await _requestGate.WaitAsync(cancellationToken);
        try
        {
            if (_writer is null || _reader is null)
                throw new IOException("Not connected to OblaRo.");
            var id = ++_nextId;
            var request = new JsonObject { ["id"] = id, ["method"] = method };
            if (parameters is not null)
                request["params"] = parameters;
            if (ClientNameProvider?.Invoke() is { } client)
                request["client"] = client;
            try
            {
                await _writer.WriteLineAsync(request.ToJsonString().AsMemory(), cancellationToken);
                while (true)
                {
                    var line = await _reader.ReadLineAsync(cancellationToken)
                               ?? throw new IOException("OblaRo closed the pipe.");
                    var response = JsonNode.Parse(line) as JsonObject
                                   ?? throw new InvalidDataException("OblaRo's answer is not a JSON object.");
                    // An answer to an earlier, abandoned request is skipped.
                    if (response["id"]?.GetValue<long>() != id)
                        continue;
                    if (response["error"] is JsonObject error)
                        throw new PipeRequestException(error["code"]?.GetValue<string>() ?? "",
                            error["message"]?.GetValue<string>() ?? "OblaRo refused the request.");
                    return response["result"] is { } result
                        ? JsonSerializer.SerializeToElement(result)
                        : throw new InvalidDataException($"OblaRo's answer to '{method}' has no result.");
                }
            }
            catch (Exception ex) when (ex is IOException or OperationCanceledException)
            {
                // A half-read answer leaves the line framing unknown, so the connection is let go.
                await CloseAsync();
                throw;
            }
        }
        finally
        {
            _requestGate.Release();
        }
    }

    /// <summary>Lets the connection go; the next <see cref="TryConnectAsync"/> makes a new one.</summary>
    public async Task CloseAsync()
    {
        var stream = _stream;
        _stream = null;
        _reader = null;
        _writer = null;
        if (stream is not null)
            await stream.DisposeAsync();
    }

    public async ValueTask DisposeAsync()
    {
        await CloseAsync();
        _requestGate.Dispose();
    }
}
