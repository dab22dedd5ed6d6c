using System;

namespace OblaRo.Plugins;

// The audited exit: the one place the add-on's reads, media, and render calls meet a result
// that can leave the process, which is why only a host (the desktop app) implements it.
public interface IPluginHost
{
    /// <summary>
    /// One session for a script or report run. The sink, when given, takes every console message
    /// synchronously at host()-call time, so a log can stream to whoever ran it; the session's
    /// own Console keeps recording independently either way. Null disables the sink: a
    /// RunModel-driven run has nowhere to stream to and only needs the recording.
    /// Never throws.
    ///
    /// The spec carries the capability facets that change at Run time rather than when
    /// PluginLoadContext is built. Omitting it gives the manifest-only default, for callers
    /// with nothing to add.
    /// </summary>
    PluginSession CreateSession(Action<PluginConsoleLevel, string>? consoleSink, PluginSessionSpec? spec = null);
}
