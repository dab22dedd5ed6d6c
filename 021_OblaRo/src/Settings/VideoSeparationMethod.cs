/*
 * How video is split; None is value 0, so it is the default.
 */
namespace OblaRo.Settings;

public enum VideoSeparationMethod
{
    None,
    ByAutoAdvanceGroup,
    ByRecord
}
