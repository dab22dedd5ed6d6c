using System;
using System.Collections.Generic;
using OblaRo.Logging;
using OblaRo.Models;
using OblaRo.Settings;
using OblaRo.Transcripts;

namespace OblaRo.ViewModels.MediaTrees;

/// <summary>
/// Tracks live tree rows. Structural rows don't subscribe to the UI-wide
/// streams they need to re-project, so the registry subscribes on their
/// behalf and fans out to whichever rows are alive at event time.
/// </summary>
public sealed class MediaTreeNodeRegistry : IMediaTreeNodeRegistry
{
    private readonly object _sync = new();
    /// <summary>
    /// Reference equality keeps rows that override Equals from colliding; the group maps below use
    /// it for the same reason.
    /// </summary>
    private readonly HashSet<ITreeRecordViewModel> _nodes = new(ReferenceEqualityComparer.Instance);

    // The registry holds the edge from a node to its enclosing group; edits
    // that land on that group are fanned out to the rows it encloses.
    private readonly Dictionary<ITreeRecordViewModel, IAdmittableRecord> _admittableParentOfNode =
        new(ReferenceEqualityComparer.Instance);
    private readonly Dictionary<IAdmittableRecord, HashSet<ITreeRecordViewModel>> _nodesByAdmittableParent =
        new(ReferenceEqualityComparer.Instance);

    private readonly IDisposable _highlightersSubscription;
    private readonly IDisposable _labelSubscription;

    public MediaTreeNodeRegistry(ITranscriptToolkit transcriptToolkit, MediaTreeSettings settings)
    {
        // Weak subscriptions keep the toolkit and settings from holding the registry alive; the
        // handles are kept so they stay reachable.
        _highlightersSubscription = transcriptToolkit.WeakSubscribe(nameof(ITranscriptToolkit.HighlightersChanged), HandleHighlightersChanged);
        _labelSubscription = settings.WeakSubscribe(nameof(MediaTreeSettings.LabelChanged), HandleLabelChanged);
    }

    public void Register(ITreeRecordViewModel node, IAdmittableRecord? admittableParent)
    {
        lock (_sync)
        {
            _nodes.Add(node);

            // A row re-registered under the same group is a no-op; under a different group, or
            // none, its old edge is dropped first so it is never in two sibling sets.
            if (_admittableParentOfNode.TryGetValue(node, out var existing))
            {
                if (ReferenceEquals(existing, admittableParent)) return;
                RemoveAdmittableParent(node, existing);
            }

            // A row without a group is only tracked for the UI-wide streams.
            if (admittableParent is null) return;

            _admittableParentOfNode[node] = admittableParent;

            if (!_nodesByAdmittableParent.TryGetValue(admittableParent, out var siblings))
            {
                siblings = new HashSet<ITreeRecordViewModel>(ReferenceEqualityComparer.Instance);
                _nodesByAdmittableParent[admittableParent] = siblings;
                // The first enclosed row subscribes on the group's behalf.
                admittableParent.Changed += HandleAdmittableParentChanged;
            }

            siblings.Add(node);
        }
    }

    public void Unregister(ITreeRecordViewModel node)
    {
        lock (_sync)
        {
            // Removing a row that was never registered is harmless; both lookups simply miss.
            _nodes.Remove(node);

            if (_admittableParentOfNode.TryGetValue(node, out var parent))
            {
                RemoveAdmittableParent(node, parent);
            }
        }
    }

    public bool Contains(ITreeRecordViewModel node)
    {
        lock (_sync) return _nodes.Contains(node);
    }

    public int Count
    {
        get { lock (_sync) return _nodes.Count; }
    }

    private void RemoveAdmittableParent(ITreeRecordViewModel node, IAdmittableRecord parent)
    {
        _admittableParentOfNode.Remove(node);

        // Without a sibling set there is no Changed subscription to drop, so only the node edge is
        // removed.
        if (!_nodesByAdmittableParent.TryGetValue(parent, out var siblings)) return;

        siblings.Remove(node);

        // The parent's Changed subscription lives exactly as long as the
        // group has enclosed rows.
        if (siblings.Count == 0)
        {
            _nodesByAdmittableParent.Remove(parent);
            parent.Changed -= HandleAdmittableParentChanged;
        }
    }

    // Handlers run outside the lock: fan-out calls into rows that raise
    // their own events, which may re-enter Register/Unregister.
    private ITreeRecordViewModel[] SnapshotNodes()
    {
        lock (_sync) return System.Linq.Enumerable.ToArray(_nodes);
    }

    private System.Threading.Tasks.Task HandleHighlightersChanged(object? sender, System.EventArgs args)
    {
        FanOut(SnapshotNodes(), node => node.RefreshHighlighter());
        return System.Threading.Tasks.Task.CompletedTask;
    }

    private void HandleLabelChanged(object? sender, System.EventArgs args)
    {
        FanOut(SnapshotNodes(), node => node.RaisePropertyChanged("Item"));
    }

    private void HandleAdmittableParentChanged(object? sender, System.EventArgs args)
    {
        // A sender that isn't a group is ignored; one with no enclosed rows left returns without
        // refreshing anything.
        if (sender is not IAdmittableRecord parent) return;

        ITreeRecordViewModel[] nodes;

        lock (_sync)
        {
            if (!_nodesByAdmittableParent.TryGetValue(parent, out var siblings)) return;

            // Copied under the lock so the fan-out can run unlocked while Register or Unregister
            // change this set.
            nodes = System.Linq.Enumerable.ToArray(siblings);
        }

        FanOut(nodes, node => node.RefreshItemProperties());
    }

    private static void FanOut(ITreeRecordViewModel[] nodes, System.Action<ITreeRecordViewModel> action)
    {
        // Each row runs in its own try, so one failing row is logged and the rest still refresh.
        foreach (var node in nodes)
        {
            try
            {
                action(node);
            }
            catch (System.Exception exception)
            {
                Log.Handle(exception, LogAspect.MediaTree, false);
            }
        }
    }
}
