using System.IO.Pipes;
using System.Net.Sockets;
using System.Text.Json;

namespace OblaRo.Plugins.Remote;

/// <summary>
/// Settings that change how the server answers or what it will let a client do — the defaults are
/// what ships, so anything can construct one with none of them read from disk.
/// </summary>
public sealed record PluginRemoteServerOptions
{
	/// <summary>
	/// The pipe the server listens on, taken from the environment.
	/// </summary>
	public string PipeName { get; init; } = PluginRemoteProtocol.PipeNameFromEnvironment();

	/// <summary>
	/// The permissions this server reports — <c>case:read</c>, <c>media:read</c> and
	/// <c>output:write</c> by default.
	/// </summary>
	public IReadOnlySet<string> Permissions { get; init; } =
		new HashSet<string>(StringComparer.Ordinal)
		{
			"case:read",
			"media:read",
			"output:write"
		};

	/// <summary>
	/// How long a script may run.
	/// </summary>
	public TimeSpan EvaluationTimeout { get; init; } = PluginRegistry.RunTimeout;

	/// <summary>
	/// What a client is called when none has given its name.
	/// </summary>
	public string ClientName { get; init; } = "an MCP client";

	/// <summary>
	/// Whether each call is recorded in the plugin logs — on by default.
	/// </summary>
	public bool KeepsCallLog { get; init; } = true;
}
