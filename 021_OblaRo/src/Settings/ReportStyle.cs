/*
 * Two report styles; Standard is zero, so it is the default value.
 */
namespace OblaRo.Settings;

public enum ReportStyle
{
    Standard,
    Legacy,
}
