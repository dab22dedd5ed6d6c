using OblaRo.Graphics.Commands;

namespace OblaRo.Presentation.Commands;

/// <summary>Show or hide the transcript band for the composition.</summary>
public sealed record SetTranscriptBandVisibilityCommand(bool IsVisible) : CompositionCommand;
