/*
 * Three transcript report layouts; Standard is zero, so it is the default value.
 */
namespace OblaRo.Settings;

public enum TranscriptReportType
{
    Standard,
    Condensed,
    CondensedVertical,
}
