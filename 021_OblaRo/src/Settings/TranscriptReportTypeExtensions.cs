/*
 * Only Condensed and CondensedVertical count as condensed report types.
 */
using OblaRo.Extensions;

namespace OblaRo.Settings;

public static class TranscriptReportTypeExtensions
{
	public static bool IsCondensed(this TranscriptReportType t) =>
		t.EqualsAny(TranscriptReportType.Condensed, TranscriptReportType.CondensedVertical);
}
