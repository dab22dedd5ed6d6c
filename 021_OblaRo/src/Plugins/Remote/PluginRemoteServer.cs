using System.Globalization;
using System.IO.Pipes;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using OblaRo.IO;
using OblaRo.Logging;

namespace OblaRo.Plugins.Remote;

using JsonSerializer = System.Text.Json.JsonSerializer;

/// <summary>
/// A named pipe OblaRo holds open, for an editor to ask it the things it can ask.
/// <para>
/// A named pipe rather than a TCP port: there is no port to collide with anything else on the
/// machine, and only the current user can connect to it.
/// </para>
/// </summary>
[ServiceRegistration(CreationPolicy.Singleton, typeof(IPluginRemoteServer))]
public sealed partial class PluginRemoteServer : IPluginRemoteServer, IDisposable
{
	public PluginRemoteServer(IPluginHost host, IPluginDataReader data, IPaths paths,
							  IPluginRemoteConsent consent,
							  PluginRemoteServerOptions? options = null)
	{
		_host = host;
		_data = data;
		_paths = paths;
		_consent = consent;
		_options = options ?? new();
	}

	/// <summary>
	/// The id under which this server's runs are written to the plugin logs.
	/// </summary>
	public const string LogId = "mcp";

	/// <summary>
	/// Identifies this copy of OblaRo for as long as it runs.
	/// </summary>
	public static readonly string InstanceId = Guid.NewGuid().ToString("N");

	/// <summary>
	/// A stack-frame line of a script run, with the line break before it.
	/// </summary>
	private static readonly Regex ScriptFrame =
		new("\\r?\\n\\s+at .*(<anonymous>|\\.js)[^\\r\\n]*", RegexOptions.Compiled);
	/// <summary>
	/// When this copy of OblaRo started, to tell it apart from any other that ran before it.
	/// </summary>
	private static readonly DateTimeOffset StartedAt = DateTimeOffset.Now;

	/// <summary>
	/// The largest a single request line may be.
	/// </summary>
	private const int MaxLineBytes = 16 * 1024 * 1024;

	/// <summary>
	/// What each editor that connects is given to work in.
	/// </summary>
	private sealed class Connection
	{
		/// <summary>
		/// The script session this editor's calls run in, kept from one call to the next.
		/// </summary>
		public required PluginSession Session { get; init; }

		/// <summary>
		/// What the scripts this editor has run wrote to the console.
		/// </summary>
		public required List<PluginRemoteConsoleLine> Console { get; init; }

		/// <summary>
		/// How many requests this editor has made.
		/// </summary>
		public int RequestsHandled;

		public string ClientName { get; set; } = "";
	}

	public bool IsListening => _listening is { IsCancellationRequested: false };
	public int AttachedCount { get { lock (_lock) return _connections.Count;}}

	/// <summary>
	/// The names of the editors currently attached, joined, or the default name when none is.
	/// </summary>
	public string ClientName
	{
		get
		{
			lock (_lock)
			{
				// Names are de-duplicated ordinally, so two connections from the same editor show
				// once, while names differing only in case show twice.
				var names =
					_connections
						.Select(static c => c.ClientName)
						.Distinct(StringComparer.Ordinal)
						.ToArray();

				return
					names.Length == 0
						? _options.ClientName
						: string.Join(", ", names);
			}
		}
	}

	/// <summary>
	/// The name of the pipe this server listens on.
	/// </summary>
	public string PipeName => _options.PipeName;

	public event EventHandler? Changed;

	/// <summary>
	/// Start listening, if not already. One task accepts connections, handing each to a task of
	/// its own.
	/// </summary>
	public void Start()
	{
		lock (_lock)
		{
			// A second Start while listening is ignored, and once disposed the server never
			// listens again.
			if (_isDisposed || _listening != null)
				return;

			_listening = new CancellationTokenSource();
			_listener = Task.Run(() => ListenAsync(_listening.Token));
		}

		Log.Message($"MCP server: listening on pipe '{_options.PipeName}'.", "Plugins", LogLevel.Information,
					LogAspect.Plugins);
		// Changed is raised outside the lock, so a handler that reads AttachedCount or ClientName
		// does not deadlock.
		Changed?.Invoke(this, EventArgs.Empty);
	}

	/// <summary>
	/// Stop listening. The listener's source is taken and cleared under the lock, so only one
	/// caller cancels and disposes it.
	/// </summary>
	public void Stop()
	{
		CancellationTokenSource? listening;

		lock (_lock)
		{
			listening = _listening;
			_listening = null;
			_listener = null;
		}

		if (listening == null)
			return;

		listening.Cancel();
		listening.Dispose();

		Log.Message("MCP server: stopped listening.", "Plugins", LogLevel.Information, LogAspect.Plugins);
		Changed?.Invoke(this, EventArgs.Empty);
	}

	public void Dispose()
	{
		// The flag is set before Stop so a concurrent Start cannot begin listening again once
		// disposal has begun.
		_isDisposed = true;

		Stop();
	}

	/// <summary>
	/// Waits for editors to connect until stopped, serving each on a task of its own.
	/// </summary>
	private async Task ListenAsync(CancellationToken token)
	{
		while (!token.IsCancellationRequested)
		{
			NamedPipeServerStream pipe;

			try
			{
				// Each loop makes a fresh server instance, allowing as many as the system permits,
				// so several editors can be connected at once. CurrentUserOnly refuses other
				// users' processes.
				pipe = new NamedPipeServerStream(_options.PipeName, PipeDirection.InOut,
												 NamedPipeServerStream.MaxAllowedServerInstances,
												 PipeTransmissionMode.Byte,
												 PipeOptions.CurrentUserOnly | PipeOptions.Asynchronous);
			}
			catch (Exception exception)
			{
				// A pipe that cannot be made is tried again a minute later.
				Log.Handle(exception, LogAspect.Plugins);

				try
				{
					// When cancelled during the wait, the loop condition ends the listener, so no
					// further pipe is tried.
					await Task.Delay(TimeSpan.FromMinutes(1), token);
				}
				catch (OperationCanceledException)
				{
				}

				continue;
			}

			try
			{
				await pipe.WaitForConnectionAsync(token);
			}
			catch (Exception)
			{
				// This catch also covers cancellation by Stop, so an unused instance is disposed
				// and then the loop condition ends the listener.
				await pipe.DisposeAsync();
				continue;
			}

			// Each connection is served on its own task, and the accept loop goes straight back to
			// making the next pipe instance. The listener's token is passed to ServeAsync, so
			// stopping also ends the open connections, but not the task's start.
			_ = Task.Run(() => ServeAsync(pipe, token), CancellationToken.None);
		}
	}

	/// <summary>
	/// Returns whether the user allowed the client on the open case, asking once per client and case.
	/// <para>
	/// Held while the question is open, so an assistant making several calls at once is asked once
	/// and gets the answer twice rather than being asked twice.
	/// </para>
	/// </summary>
	private async Task<(bool Allowed, string? CaseName)> EnsureConsentAsync(string clientName,
																			CancellationToken token)
	{
		var caseName = CaseName();

		// With no case open there is nothing to ask about, so the call is let through and no
		// answer is remembered.
		if (caseName == null)
			return (true, null);

		// The gate is taken before the remembered answer is read, so a second call waits for the
		// first call's question and then finds its answer in the map. Without the gate, both calls
		// would miss the map and the user would be asked twice.
		await _consentGate.WaitAsync(token);

		var consentKey = $"{clientName.Length}:{clientName}\n{caseName}";

		try
		{
			lock (_lock)
			{
				if (_consentByCase.TryGetValue(consentKey, out var remembered))
					return (remembered, caseName);
			}

			var allowed = await _consent.RequestAsync(clientName, caseName, token);

			// An answer is kept per client and case name for as long as this server lives. A denial
			// is remembered as firmly as a grant, so the same client is not asked about the same
			// case again.
			lock (_lock)
				_consentByCase[consentKey] = allowed;

			Log.Message(
				$"MCP server: the user {(allowed ? "allowed" : "denied")} {clientName} for case '{caseName}'.",
				"Plugins", LogLevel.Information, LogAspect.Plugins);

			return (allowed, caseName);
		}
		finally
		{
			_consentGate.Release();
		}
	}

	private async Task<PluginRemoteResponse> HandleAsync(Connection connection, PluginRemoteRequest request,
														 CancellationToken token)
	{
		switch (request.Method)
		{
			case "describe":
				// Describe runs without asking for consent; it still reports whether a case is
				// open and its name.
				return Result(request.Id, Describe());

			case "eval":
				{
					var code = Param(request, "code");

					if (code == null)
						return Error(request.Id, "bad-request", "'eval' needs a 'code' string.");

					// A script can change what is on the output, so the user is asked first.
					var consent = await EnsureConsentAsync(connection.ClientName,
														   token);

					if (!consent.Allowed)
						return Error(request.Id, "consent-denied",
									 DeniedMessage(connection.ClientName, consent.CaseName));

					var (eval, rawError) = await RunAsync(connection, code,
														  PluginToolResultKind.Json, token);
					WriteCallLog(connection.ClientName, "oblaro_eval", code, eval, rawError);
					return Result(request.Id, eval);
				}

			case "invoke":
				{
					var name = Param(request, "tool");

					if (name == null)
						return Error(request.Id, "bad-request", "'invoke' needs a 'tool' name.");

					// A name this build of OblaRo does not define is answered plainly.
					if (!PluginToolCatalog.Contains(name))
						return Error(request.Id, "unknown-tool", $"No tool named '{name}'.");

					string script;

					try
					{
						// When params is not an object or has no "arguments", the tool builder is
						// given null. An argument it rejects is reported as bad-arguments before
						// the user is asked anything.
						script =
							PluginToolCatalog.BuildScript(name,
														  request.Params is
														  { ValueKind: JsonValueKind.Object } p
														  && p.TryGetProperty("arguments", out var a)
															  ? a
															  : null);
					}
					catch (ArgumentException exception)
					{
						return Error(request.Id, "bad-arguments", exception.Message);
					}

					// Consent is checked after the tool and its arguments are validated, so a
					// malformed call never raises the question.
					var output = await EnsureConsentAsync(connection.ClientName,
														  token);

					if (!output.Allowed)
						return Error(request.Id, "consent-denied",
									 DeniedMessage(connection.ClientName, output.CaseName));

					var (eval, rawError) =
						await RunAsync(connection, script,
									   PluginToolCatalog.ResultKindOf(name), token);
					WriteCallLog(connection.ClientName, name, script, eval, rawError);
					return Result(request.Id, eval);
				}

			default:
				return Error(request.Id, "unknown-method", $"Unknown method '{request.Method}'.");
		}
	}

	/// <summary>
	/// What a client is told when the user did not allow it.
	/// </summary>
	private static string DeniedMessage(string clientName, string? caseName) =>
		$"The user did not allow {clientName} to read the case '{caseName}' in OblaRo.";

	private PluginRemoteDescription Describe()
	{
		var caseName = CaseName();

		return new()
		{
			ApiVersion = "1.2",
			AppName = Globals.AppName,
			AppVersion = Globals.Version.ToString(),
			InstanceId = InstanceId,
			StartedAt = StartedAt.ToString("o", CultureInfo.InvariantCulture),
			IsCaseOpen = caseName != null,
			CaseName = caseName,
			Permissions = _options.Permissions.Order(StringComparer.Ordinal).ToArray(),
			Tools = PluginToolCatalog.Tools,
			Typings = PluginAuthoringKit.BuildFiles().TryGetValue(
				  Path.Combine("_oblaro", "oblaro.d.ts"), out var typings)
				  ? typings
				  : "",
			Guide = PluginAuthoringKit.BuildGuide()
		};
	}

	/// <summary>
	/// Runs the code in the editor's session on a worker thread and shapes the result for the
	/// client, with the untouched error text alongside.
	/// </summary>
	private Task<(PluginRemoteRunResult Eval, string RawError)> RunAsync(Connection connection, string code,
										PluginToolResultKind kind,
										CancellationToken token)
	{
		return Task.Run(() =>
							{
								// The console holds only what this run writes.
								var console = connection.Console;

								// The console is cleared before the run and copied after it, under
								// its own lock, so the result carries only what this run wrote.
								// Two calls on one connection running at once would share and
								// clear the same list.
								lock (console)
									console.Clear();

								var eval = connection.Session.Evaluate(code);
								PluginRemoteConsoleLine[] written;

								lock (console)
									written = console.ToArray();

								var output = eval.Output;
								var truncated = false;

								if (eval.IsError)
								{
									// The frames of the script's own stack are dropped from an
									// error.
									output = StripScriptFrames(output);
								}
								else if (kind != PluginToolResultKind.Image)
									// A long result is cut; an image's value is kept whole, since
									// a cut one cannot be read.
									output = PluginResultCut.Apply(output,
																   65536,
																   out truncated);

								// The case is read again after the run, because a script may have
								// closed or switched the show.
								var caseName = CaseName();

								return (new PluginRemoteRunResult
								{
									IsError = eval.IsError,
									Output = output,
									IsTruncated = truncated,
									Console = written,
									ElapsedMs = eval.Elapsed.TotalMilliseconds,
									ResultKind = kind,
									IsCaseOpen = caseName != null,
									CaseName = caseName
								},
								eval.IsError ? eval.Output : "");
							},
							token);
	}

	/// <summary>
	/// Removes the stack-frame lines of a script run from an error, and calls the anonymous script
	/// <c>code</c>.
	/// </summary>
	internal static string StripScriptFrames(string error) =>
		ScriptFrame.Replace(error, "").Replace("<anonymous>", "code").Trim();

	/// <summary>
	/// The name of the open show, or <c>null</c> when nothing is open. Read fresh each time, so a
	/// show change between two calls is never served an answer about the old one.
	/// </summary>
	private string? CaseName()
	{
		try
		{
			// Any failure to read or parse the case info is logged and treated as no case open.
			// Given the rule at line 228, that means such a call runs without the user being
			// asked.
			using var document = JsonDocument.Parse(_data.CaseInfoJson());

			return
				document.RootElement.TryGetProperty("isOpen", out var open)
				&& open.GetBoolean()
				&& document.RootElement.TryGetProperty("name", out var name)
				&& name.ValueKind == JsonValueKind.String
					? name.GetString()
					: null;
		}
		catch (Exception exception)
		{
			Log.Handle(exception, LogAspect.Plugins);
			return null;
		}
	}

	private static readonly TimeSpan ShortLivedLogInterval = TimeSpan.FromMinutes(1);

	private readonly Dictionary<string, DateTime> _lastShortLivedLog =
		new(StringComparer.Ordinal);
	/// <summary>
	/// Records a call in the plugin logs: as a run with its output and console, and as a row in
	/// the call log.
	/// </summary>
	private void WriteCallLog(string clientName, string tool, string script,
							  PluginRemoteRunResult result, string rawError)
	{
		// With the call log off, nothing about the call is written, not even an error.
		if (!_options.KeepsCallLog)
			return;

		var folder = _paths.PluginsFolder;
		var source = clientName + " (" + tool + ")";

		var firstLine = FirstLine(script);
		var output =
			result.IsError
				? rawError
				: result.ResultKind == PluginToolResultKind.Image
					? "(a picture)"
					: result.Output;

		PluginAuthoringKit.WriteRunLog(folder, LogId, source, !result.IsError,
									   $"// {firstLine}\n{output}",
									   result.Console.Select(static c => c.Text).ToArray(),
									   TimeSpan.FromMilliseconds(result.ElapsedMs));

		// A row in the call log too.
		PluginAuthoringKit.AppendCallLog(folder, LogId, source, !result.IsError, firstLine,
										 TimeSpan.FromMilliseconds(result.ElapsedMs));
	}

	/// <summary>
	/// The first line of <paramref name="script"/>, cut to 200 characters, for a log row.
	/// </summary>
	private static string FirstLine(string script)
	{
		// Only the text before the first '\n' is kept. A trailing '\r' is dropped so CRLF scripts
		// log the same as LF ones.
		var first = script.Split('\n', 2)[0].TrimEnd('\r');

		// For example, a 250-character first line is kept as its first 200 characters plus "…",
		// which makes 201 characters.
		return first.Length <= 200 ? first : first[..200] + "…";
	}

	// MARK: - Wire

	private static async Task<PluginRemoteRequest?> ReadRequestAsync(StreamReader reader, CancellationToken token)
	{
		var line = await reader.ReadLineAsync(token);

		// A null line means the client closed its end of the pipe.
		if (line == null)
			return null;

		try
		{
			// A JSON "null" line deserialises to null, and that is turned into an empty method,
			// just like a line that isn't JSON. Either way the client is answered with
			// unknown-method rather than the connection ending.
			return JsonSerializer.Deserialize<PluginRemoteRequest>(line, PluginRemoteProtocol.Json)
				   ?? new PluginRemoteRequest { Method = "" };
		}
		catch (JsonException)
		{
			// A line that isn't JSON gets an answer too, rather than silence.
			return new PluginRemoteRequest { Method = "" };
		}
	}

	private static Task WriteAsync(StreamWriter writer, PluginRemoteResponse response,
								   CancellationToken token) =>
		writer.WriteLineAsync(
			JsonSerializer.Serialize(response, PluginRemoteProtocol.Json).AsMemory(), token);

	private static string? Param(PluginRemoteRequest request, string name) =>
		request.Params is { ValueKind: JsonValueKind.Object } p &&
		p.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String
			? value.GetString()
			: null;

	private static PluginRemoteResponse Result<T>(long id, T result) => new()
	{
		Id = id,
		Result = JsonSerializer.SerializeToElement(result, PluginRemoteProtocol.Json)
	};

	private static PluginRemoteResponse Error(long id, string code, string message) => new()
	{
		Id = id,
		Error = new PluginRemoteError { Code = code, Message = message }
	};

	// MARK: - State

	private readonly IPluginHost _host;
	private readonly IPluginDataReader _data;
	private readonly IPaths _paths;
	private readonly IPluginRemoteConsent _consent;
	private readonly PluginRemoteServerOptions _options;

	private CancellationTokenSource? _listening;
	private Task? _listener;
	private bool _isDisposed;

	private readonly object _lock = new();
	private readonly SemaphoreSlim _consentGate = new(1, 1);
	private readonly List<Connection> _connections = [];
	private readonly Dictionary<string, bool> _consentByCase = new(StringComparer.Ordinal);
}
