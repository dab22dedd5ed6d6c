/*
 * Mutable per-frame map from binding key to entry, exposed read-only through the snapshot
 * interface.
 */
using System.Collections.Immutable;

namespace OblaRo.Graphics.Media;


public sealed class FrameBindingSnapshot : IBindingSnapshot
{
    IReadOnlyDictionary<BindingKey, BindingSnapshotEntry> IBindingSnapshot.Entries
        => Entries;

    public Dictionary<BindingKey, BindingSnapshotEntry> Entries { get; } = [];
}
