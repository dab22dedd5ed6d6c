/*
 * Tells whether a time falls today or yesterday by comparing calendar dates.
 */
namespace OblaRo.Extensions;

public static class DateTimeExtensions
{
    public static bool IsToday(this DateTime d) => d.Date == DateTime.Today;

    public static bool IsYesterday(this DateTime d) => d.Date == DateTime.Today.AddDays(-1);
}
