using OblaRo.Graphics.Composition;

namespace OblaRo.Presentation.Interaction;

/// <summary>Replaces the text of the label being edited with <paramref name="Text" />.</summary>
public sealed record TextEditMessage(string Text) : HostMessage;
