using System.IO.Pipes;
using System.Text;
using OblaRo.Logging;

namespace OblaRo.Plugins.Remote;

public sealed partial class PluginRemoteServer
{
	/// <summary>
	/// Serves one connected editor: a script session of its own, then one answer per request line
	/// until it closes its end or the server stops.
	/// </summary>
	private async Task ServeAsync(NamedPipeServerStream pipe, CancellationToken token)
	{
		Connection? connection = null;
		var connectedAt = DateTime.UtcNow;

		try
		{
			await using (pipe)
			{
				using var reader = new StreamReader(pipe, new UTF8Encoding(false), false, 4096, leaveOpen: true);
				await using var writer = new StreamWriter(pipe, new UTF8Encoding(false), 4096, leaveOpen: true)
				{
					AutoFlush = true,
					NewLine = "\n"
				};

				var console = new List<PluginRemoteConsoleLine>();
				using var session = _host.CreateSession(
					(level, text) =>
					{
						lock (console)
							console.Add(new PluginRemoteConsoleLine { Level = level.ToString().ToLowerInvariant(), Text = text });
					},
					new PluginSessionSpec
					{
						Permissions = _options.Permissions,
						EvaluationTimeout = _options.EvaluationTimeout,
						CancellationToken = token,
						ResultLimit = PluginRemoteProtocol.ResultLimit,
					});

				// The catalog's helpers (__page, __compact, __transcript), which the tools' scripts call.
				session.Evaluate(PluginToolCatalog.HelpersScript);

				connection = new Connection { Session = session, Console = console, ClientName = _options.ClientName };
				lock (_lock)
					_connections.Add(connection);
				Changed?.Invoke(this, EventArgs.Empty);

				while (!token.IsCancellationRequested)
				{
					var request = await ReadRequestAsync(reader, token);
					if (request == null)
						break;

					// The client names itself with each request; a new name is shown from then on.
					if (!string.IsNullOrWhiteSpace(request.Client) && request.Client.Trim() != connection.ClientName)
					{
						connection.ClientName = request.Client.Trim();
						Changed?.Invoke(this, EventArgs.Empty);
					}

					connection.RequestsHandled++;

					PluginRemoteResponse response;
					try
					{
						response = await HandleAsync(connection, request, token);
					}
					catch (OperationCanceledException) when (token.IsCancellationRequested)
					{
						break;
					}
					catch (Exception exception)
					{
						Log.Handle(exception, LogAspect.Plugins);
						response = Error(request.Id, PluginRemoteProtocol.ErrorBadRequest, exception.Message);
					}

					await WriteAsync(writer, response, token);
				}
			}
		}
		catch (OperationCanceledException)
		{
		}
		catch (IOException)
		{
			// The editor went away while being answered.
		}
		catch (Exception exception)
		{
			Log.Handle(exception, LogAspect.Plugins);
		}
		finally
		{
			if (connection != null)
			{
				lock (_lock)
					_connections.Remove(connection);
				LogDisconnect(connection, DateTime.UtcNow - connectedAt);
				Changed?.Invoke(this, EventArgs.Empty);
			}
		}
	}

	/// <summary>
	/// Logs an editor leaving. One that only looked in (a request or none) is logged at most once
	/// a minute per name, so a client probing for the app does not fill the log.
	/// </summary>
	private void LogDisconnect(Connection connection, TimeSpan connected)
	{
		if (connection.RequestsHandled <= 1)
		{
			lock (_lastShortLivedLog)
			{
				var now = DateTime.UtcNow;
				if (_lastShortLivedLog.TryGetValue(connection.ClientName, out var last) && now - last < ShortLivedLogInterval)
					return;
				_lastShortLivedLog[connection.ClientName] = now;
			}
		}

		Log.Message(
			$"MCP server: {connection.ClientName} disconnected after {connection.RequestsHandled} request(s) in {connected.TotalSeconds:0.#} s.",
			"Plugins", LogLevel.Information, LogAspect.Plugins);
	}
}
