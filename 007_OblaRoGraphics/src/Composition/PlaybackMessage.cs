/*
 * Abstract base for playback messages, itself a HostMessage.
 */
using System.Text.Json.Serialization;

namespace OblaRo.Graphics.Composition;

public abstract record PlaybackMessage : HostMessage;
