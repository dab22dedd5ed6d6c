using System;

namespace OblaRo.Plugins.Remote;

// The server side of the remote-state protocol.
public interface IPluginRemoteServer : IDisposable
{
    /// <summary>
    /// Listening and having a client attached are separate states; AttachedCount tells the second.
    /// </summary>
    bool IsListening { get; }

    /// <summary>
    /// The number of clients attached to the server.
    /// </summary>
    int AttachedCount { get; }

    /// <summary>The attached client's declared name.</summary>
    string ClientName { get; }

    /// <summary>Fires when the listening or attached state changes, so the UI can show a live status.</summary>
    event EventHandler? Changed;

    /// <summary>
    /// Changed fires when the listening or attached state moves, so callers do not need to poll.
    /// </summary>
    void Start();

    void Stop();
}
