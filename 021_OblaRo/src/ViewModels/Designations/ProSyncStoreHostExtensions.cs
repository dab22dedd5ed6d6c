/*
 * Totals segment durations. Returns zero if any segment lacks existing media or has an invalid
 * duration, and also when the list is empty.
 */
using OblaRo.Extensions;

namespace OblaRo.ViewModels.Designations;

public static class ProSyncStoreHostExtensions
{
	public static TimeSpan GetStrictSegmentDuration(this IReadOnlyList<ITranscriptSegmentViewModel> segments)
	{
		if (segments.Any(s => !s.Item.TryFindExistingMediaPath(out _))) return TimeSpan.Zero;
		if (segments.Any(s => !s.IsDurationValid)) return TimeSpan.Zero;
		return segments.Select(s => s.Duration).DefaultIfEmpty().Sum();
	}
}
