using System.Text.Json.Serialization;

namespace OblaRo.Plugins.Remote;

// The shapes a CallTool result can carry back. Json arrives as text content, Image as binary
// image content, and Path reports a file the plugin wrote.
[JsonConverter(typeof(JsonStringEnumConverter<PluginToolResultKind>))]
public enum PluginToolResultKind { Json, Image, Path }
