/*
 * The four line formats a designation can be written in on export.
 */
namespace OblaRo.IO.Export;

public enum DesignationLineFormat
{
    Standard,
    Friendly,
    FriendlyWithText,
    TabDelimited
}
