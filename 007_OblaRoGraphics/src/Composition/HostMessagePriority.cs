namespace OblaRo.Graphics.Composition;

public enum HostMessagePriority
{
    Normal,
    /// <summary>Never dropped when the queue overflows.</summary>
    High,
}
