using OblaRo.Graphics.Composition;

namespace OblaRo.Presentation.Interaction;

/// <summary>Asks the host to move the active region by <paramref name="Delta" /> steps.</summary>
public sealed record CycleActiveRegionMessage(int Delta) : HostMessage;
