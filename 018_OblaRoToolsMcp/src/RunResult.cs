using System.Text.Json.Serialization;

namespace OblaRo.Tools.Mcp;

/// <summary>What an eval or invoke run returned: its output, its kind, the console, and the case it ran against.</summary>
public sealed record RunResult
{
    public bool IsError { get; init; }
    public bool IsTruncated { get; init; }
    /// <summary>"Json", "Image" or "Path".</summary>
    public string ResultKind { get; init; } = "Json";
    public string Output { get; init; } = "";
    /// <summary>Null when the answer says nothing about the case.</summary>
    public bool? IsCaseOpen { get; init; }
    public string? CaseName { get; init; }
    public IReadOnlyList<ConsoleLine> Console { get; init; } = [];

    /// <summary>A line the run wrote to the console.</summary>
    public sealed record ConsoleLine
    {
        public string Level { get; init; } = "log";
        [JsonPropertyName("text")]
        public string Message { get; init; } = "";
    }
}
