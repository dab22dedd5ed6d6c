namespace OblaRo.Graphics.Media;

/// <summary>
/// The state of every binding of a frame, by binding key.
/// </summary>
public interface IBindingSnapshot
{
    IReadOnlyDictionary<BindingKey, BindingSnapshotEntry> Entries { get; }
}
