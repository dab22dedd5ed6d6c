using System.Text.Json;
using System.Text.Json.Serialization;
using OblaRo.Services;

namespace OblaRo.Plugins.Remote;

/// <summary>The sidecar↔app wire format: one JSON object per line, in each direction, over a named pipe.</summary>
/// <remarks>
/// A request names a method — describe, eval or invoke — with its params in an open JSON
/// object; describe's answer carries the protocol version, and unknown fields are ignored
/// rather than rejected.
/// </remarks>
public static class PluginRemoteProtocol
{
    /// <summary>The default pipe name.</summary>
    public const string PipeName = "oblaro-mcp";

    /// <summary>OBLARO_MCP_PIPE, else the default name.</summary>
    public static string PipeNameFromEnvironment()
    {
        string? fromEnvironment = Environment.GetEnvironmentVariable(PipeEnvironmentVariable);
        // The variable's value is trimmed; an unset or blank one falls back to the default name.
        return string.IsNullOrWhiteSpace(fromEnvironment) ? PipeName : fromEnvironment.Trim();
    }

    public const string PipeEnvironmentVariable = "OBLARO_MCP_PIPE";

    /// <summary>Bumps only when an existing method changes meaning; new methods and new optional fields do not.</summary>
    public const int ProtocolVersion = 1;

    public const string MethodDescribe = "describe";
    public const string MethodEval = "eval";
    public const string MethodInvoke = "invoke";

    public const string ErrorBadRequest = "bad-request";
    public const string ErrorUnknownMethod = "unknown-method";
    public const string ErrorUnknownTool = "unknown-tool";
    public const string ErrorBadArguments = "bad-arguments";
    public const string ErrorConsentDenied = "consent-denied";
    /// <summary>
    /// ResultLimit is 65536.
    /// </summary>
    public const int ResultLimit = 65536;

    /// <summary>PascalCase in .NET, camelCase on the wire; null values are left out.</summary>
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };
}

/// <summary>
/// One request line; the response carries back the same Id so it can be matched to its request.
/// </summary>
public sealed class PluginRemoteRequest
{
    public long Id { get; set; }
    /// <summary>
    /// Method is one of MethodDescribe, MethodEval or MethodInvoke; any other name matches the
    /// ErrorUnknownMethod code.
    /// </summary>
    public string Method { get; set; } = "";
    /// <summary>describe carries none; eval and invoke carry their own arguments.</summary>
    public JsonElement? Params { get; set; }
    /// <summary>The client's self-reported name, unverified.</summary>
    public string? Client { get; set; }
}

/// <summary>
/// A response holds Result or Error; null members are left out on the wire by the Json options.
/// </summary>
public sealed class PluginRemoteResponse
{
    public long Id { get; set; }
    /// <summary>describe's result object, or an eval/invoke run's PluginRemoteRunResult.</summary>
    public JsonElement? Result { get; set; }
    public PluginRemoteError? Error { get; set; }
}

/// <summary>A failure the sidecar relays as a JSON-RPC error (tool execution failures, by contrast, ride inside a normal result with isError set).</summary>
public sealed class PluginRemoteError
{
    public string Code { get; set; } = "";
    public string Message { get; set; } = "";
}

/// <summary>What the running app is: its versions, the open case, its permissions, tools, typings and guide.</summary>
public sealed class PluginRemoteDescription
{
    /// <summary>
    /// Defaults to the current ProtocolVersion, so the sidecar can tell which build it is talking
    /// to.
    /// </summary>
    public int ProtocolVersion { get; set; } = PluginRemoteProtocol.ProtocolVersion;
    public string ApiVersion { get; set; } = "";
    public string AppName { get; set; } = "";
    public string AppVersion { get; set; } = "";
    public string InstanceId { get; set; } = "";
    public string StartedAt { get; set; } = "";
    /// <summary>Whether a case is open.</summary>
    public bool IsCaseOpen { get; set; }
    public string? CaseName { get; set; }
    public IReadOnlyList<string> Permissions { get; set; } = [];
    public IReadOnlyList<PluginToolDefinition> Tools { get; set; } = [];
    /// <summary>Type declarations for the API.</summary>
    public string Typings { get; set; } = "";
    /// <summary>A guide for the assistant.</summary>
    public string Guide { get; set; } = "";
}

/// <summary>One eval or invoke run's transport form: what a model sees, with the console's lines kept apart.</summary>
public sealed class PluginRemoteRunResult
{
    public bool IsError { get; set; }
    /// <summary>The output was truncated.</summary>
    public bool IsTruncated { get; set; }
    public double ElapsedMs { get; set; }
    public PluginToolResultKind ResultKind { get; set; }
    /// <summary>The case this run was made against, which travels with the answer.</summary>
    public bool IsCaseOpen { get; set; }
    public string? CaseName { get; set; }
    public string Output { get; set; } = "";
    public IReadOnlyList<PluginRemoteConsoleLine> Console { get; set; } = [];
}

public sealed class PluginRemoteConsoleLine
{
    /// <summary>
    /// Level defaults to "log" when a line gives none.
    /// </summary>
    public string Level { get; set; } = "log";
    public string Text { get; set; } = "";
}

/// <summary>A tool as listed to clients: its name, description, input schema and result kind.</summary>
public sealed class PluginToolDefinition
{
    public string Name { get; set; } = "";
    public string Description { get; set; } = "";
    /// <summary>
    /// InputSchema is a raw JSON element and is passed through to clients unchanged.
    /// </summary>
    public JsonElement InputSchema { get; set; }
    public PluginToolResultKind ResultKind { get; set; }
}
