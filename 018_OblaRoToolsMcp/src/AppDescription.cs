using System.Text.Json;

namespace OblaRo.Tools.Mcp;

/// <summary>
/// What the running app said about itself in answer to "describe": its versions, the open case, the
/// permissions of this session, its tools, and the typings and guide of the extension API.
/// </summary>
public sealed record AppDescription
{
    public string ApiVersion { get; init; } = "";
    /// <summary>The part of <see cref="ApiVersion"/> before its first dot; 0 when it is not a number.</summary>
    public int ApiMajor => int.TryParse(ApiVersion.Split('.')[0], out var major) ? major : 0;
    public string AppName { get; init; } = "";
    public string AppVersion { get; init; } = "";
    public string InstanceId { get; init; } = "";
    public bool IsCaseOpen { get; init; }
    public string? CaseName { get; init; }
    public IReadOnlyList<string> Permissions { get; init; } = [];
    public IReadOnlyList<ToolDefinition> Tools { get; init; } = [];
    public string Typings { get; init; } = "";
    public string Guide { get; init; } = "";

    /// <summary>A tool the app offers, as it is listed to MCP clients.</summary>
    public sealed record ToolDefinition
    {
        public string Name { get; init; } = "";
        public string Description { get; init; } = "";
        public JsonElement InputSchema { get; init; }
    }
}
