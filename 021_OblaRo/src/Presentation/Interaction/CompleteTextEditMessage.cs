using OblaRo.Graphics.Composition;

namespace OblaRo.Presentation.Interaction;

/// <summary>Ends the label being edited, committing it when <paramref name="Commit" /> is set.</summary>
public sealed record CompleteTextEditMessage(bool Commit) : HostMessage;
