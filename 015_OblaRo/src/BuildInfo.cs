/*
 * Exposes a fixed build timestamp and a debug flag; each BuiltAt property reads one component of
 * the single stored value, so all of them agree.
 */
namespace OblaRo;

public static class BuildInfo
{
	public static DateTimeOffset DateTime => _dateTime;
	public static int BuiltAtYear => _dateTime.Year;
	public static int BuiltAtMonth => _dateTime.Month;
	public static int BuiltAtDay => _dateTime.Day;
	public static int BuiltAtHour => _dateTime.Hour;
	public static int BuiltAtMinute => _dateTime.Minute;
	public static int BuiltAtSecond => _dateTime.Second;
	public static TimeSpan BuiltAtOffset => _dateTime.Offset;

	/// <summary>
	/// The components above are reported in this value's own offset of minus six hours, not in UTC.
	/// </summary>
	private static readonly DateTimeOffset _dateTime = new DateTimeOffset(2026, 11, 19, 12, 56, 53, new TimeSpan(0, -6, 0, 0));

	public static readonly bool IsDebug = false;
}
