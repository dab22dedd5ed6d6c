/*
 * Turns per-scope prefetch hints into plans and keeps the cache in step with them. Each apply
 * swaps the scope's stored plan under a lock and diffs the old plan against the new one. Outside
 * the lock it then releases dropped requests, retains reprioritized ones, and retains and starts
 * loads for new ones. Clearing a scope releases everything its last plan held.
 */
using System.Threading;

namespace OblaRo.Graphics.Media.Prefetch;

public class PrefetchCoordinator
{
    private readonly object _gate = new();
    /// <summary>
    /// Last plan applied per scope, used as the diff base for the next ApplyHints and as the list
    /// of releases in ClearScope.
    /// </summary>
    private readonly Dictionary<PrefetchScope, PrefetchPlan> _plans = new();
    private readonly PrefetchCache _cache;

    public PrefetchCoordinator(PrefetchCache cache)
    {
        _cache = cache;
    }

    public void ApplyHints(
        ImmutableArray<PrefetchHint> hints,
        PrefetchScope scope,
        CancellationToken ct)
    {
        var plan = BuildPlan(hints, scope);
        ApplyPlan(plan, ct);
    }

    /// <summary>
    /// Keeps one request per descriptor and instance pair, the one with the highest priority, and
    /// drops the hint distance. Two hints for one descriptor without an instance, at a lower and a
    /// higher priority, give a single request at the higher one. Diff relies on these unique pairs,
    /// since its dictionaries throw on duplicate keys.
    /// </summary>
    public PrefetchPlan BuildPlan(IReadOnlyList<PrefetchHint> hints, PrefetchScope scope)
    {
        if (hints.Count == 0)
            return PrefetchPlan.Empty(scope);

        var requests = ImmutableArray.CreateBuilder<PrefetchRequest>();
        foreach (var hint in hints)
        {
            var request = new PrefetchRequest(hint.Descriptor, hint.Priority, hint.Instance);
            requests.Add(request);
        }

        var deduplicated = requests
            .GroupBy(x => (x.Descriptor, x.Instance))
            .Select(g => g.OrderByDescending(x => x.Priority).First())
            .ToImmutableArray();

        return new PrefetchPlan(scope, deduplicated);
    }

    public void ClearScope(PrefetchScope scope)
    {
        PrefetchPlan? oldPlan;
        lock (_gate)
        {
            if (!_plans.TryGetValue(scope, out oldPlan))
                return;

            _plans.Remove(scope);
        }

        // Release comes before CancelIfUnretained so this scope no longer counts as a holder when
        // the cancel check runs.
        foreach (var request in oldPlan.Requests)
        {
            _cache.Release(request, scope);
            _cache.CancelIfUnretained(request, scope);
        }
    }

    private void ApplyPlan(PrefetchPlan newPlan, CancellationToken cancellationToken)
    {
        PrefetchPlan? oldPlan;
        lock (_gate)
        {
            _plans.TryGetValue(newPlan.Scope, out oldPlan);
            _plans[newPlan.Scope] = newPlan;
        }

        var diff = Diff(oldPlan, newPlan);

        foreach (var request in diff.Removed)
        {
            _cache.Release(request, newPlan.Scope);
            _cache.CancelIfUnretained(request, newPlan.Scope);
        }

        // Retain only raises priority, so a request whose priority dropped leaves the entry at its
        // earlier, higher priority.
        foreach (var request in diff.Changed)
        {
            _cache.Retain(request, newPlan.Scope);
        }

        // Retain must come before QueueAsync, because a load keeps its lease only if a scope holds
        // the entry when initialization ends. The task is not awaited; faults go to HandleFaulted.
        foreach (var request in diff.Added)
        {
            _cache.Retain(request, newPlan.Scope);
            _ = _cache.QueueAsync(request, newPlan.Scope, cancellationToken)
                .HandleFaulted(aspect: LogAspect.Drawing_Render);
        }
    }

    /// <summary>
    /// Matches requests by descriptor and instance. Those only in the new plan are Added, those
    /// only in the old are Removed, and those in both with a different priority are Changed. Old
    /// {A:1, B:2} and new {B:3, C:1} give Added C, Removed A, Changed B.
    /// </summary>
    public static PrefetchPlanDiff Diff(PrefetchPlan? oldPlan, PrefetchPlan newPlan)
    {
        var oldByKey = oldPlan?.Requests.ToDictionary(x => (x.Descriptor, x.Instance)) 
            ?? new Dictionary<(MediaDescriptor, string?), PrefetchRequest>();
        var newByKey = newPlan.Requests.ToDictionary(x => (x.Descriptor, x.Instance));

        var added = newByKey
            .Where(x => !oldByKey.ContainsKey(x.Key))
            .Select(x => x.Value)
            .ToImmutableArray();

        var removed = oldByKey
            .Where(x => !newByKey.ContainsKey(x.Key))
            .Select(x => x.Value)
            .ToImmutableArray();

        var changed = newByKey
            .Where(x => oldByKey.TryGetValue(x.Key, out var oldValue) && oldValue.Priority != x.Value.Priority)
            .Select(x => x.Value)
            .ToImmutableArray();

        return new PrefetchPlanDiff(added, removed, changed);
    }
}
