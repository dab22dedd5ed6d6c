/*
 * Tracks the highest change id processed and remembers the skipped ids below it for a limited
 * time. Each Advance call first drops ids that were recovered, then raises the watermark to the
 * batch maximum and records gaps, and finally expires old gaps. Reset clears all gap tracking.
 */
namespace OblaRo.Data;

public sealed class ChangeWatermark(TimeSpan missingIdRetention)
{
    /// <summary>
    /// Retention is stored as whole milliseconds so it can be added directly to
    /// Environment.TickCount64 readings.
    /// </summary>
    private readonly long _retentionMs = (long)missingIdRetention.TotalMilliseconds;
    /// <summary>
    /// Maps each missing id to the tick count at which it stops being tracked.
    /// </summary>
    private readonly Dictionary<int, long> _missingIdExpiries = [];

    public int LastChangeId { get; private set; }

    public IReadOnlyArray<int> MissingIds =>
        ReadOnlyArray.ToReadOnly(_missingIdExpiries.Keys);

    public bool HasMissingIds => _missingIdExpiries.Count > 0;

    public void Reset(int lastChangeId)
    {
        LastChangeId = lastChangeId;
        _missingIdExpiries.Clear();
    }

    /// <summary>
    /// True when ids just above the watermark no longer exist: 0 is treated as "no surviving ids",
    /// and lastChangeId 10 with minSurvivingId 12 means id 11 is gone, while 11 returns false.
    /// </summary>
    public static bool IsPurgedPast(int lastChangeId, int minSurvivingId) =>
        lastChangeId > 0 && (minSurvivingId == 0 || minSurvivingId > lastChangeId + 1);

    public void Advance(
        IReadOnlyCollection<int> seenIds,
        IReadOnlyCollection<int> recoveredIds) =>
        Advance(seenIds, recoveredIds, Environment.TickCount64);

    public void Advance(
        IReadOnlyCollection<int> seenIds,
        IReadOnlyCollection<int> recoveredIds,
        long nowMs)
    {
        // Recovered ids are removed before gaps are computed, so an id recovered in this batch but
        // still below the watermark is no longer reported.
        foreach (var id in recoveredIds)
        {
            _missingIdExpiries.Remove(id);
        }

        if (seenIds.Count > 0)
        {
            var batchMax = seenIds.Max();

            if (batchMax > LastChangeId)
            {
                var seenSet = seenIds as ISet<int> ?? seenIds.ToHashSet();
                var expiresAt = nowMs + _retentionMs;

                // Only ids strictly between the old watermark and the batch maximum can be gaps:
                // with LastChangeId 5 and seen {6, 8, 9}, id 7 is recorded and the watermark
                // becomes 9.
                for (var id = LastChangeId + 1; id < batchMax; id++)
                {
                    // TryAdd keeps the first expiry if an id is already tracked, so repeated
                    // batches do not extend its lifetime.
                    if (!seenSet.Contains(id))
                        _missingIdExpiries.TryAdd(id, expiresAt);
                }

                LastChangeId = batchMax;
            }
        }

        // An entry expires once its time is at or before nowMs, so a zero retention drops new gaps
        // in the same call; the keys are collected into an array before removal.
        if (_missingIdExpiries.Count > 0)
        {
            foreach (var id in _missingIdExpiries
                .Where(kv => kv.Value <= nowMs)
                .Select(kv => kv.Key)
                .ToArray())
            {
                _missingIdExpiries.Remove(id);
            }
        }
    }
}
