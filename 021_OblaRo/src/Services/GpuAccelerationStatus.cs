/*
 * GPU acceleration states: unknown, unsupported, or supported and partly enabled, fully enabled or
 * disabled.
 */
namespace OblaRo.Services;

public enum GpuAccelerationStatus
{
    Unknown,
    NotSupported,
    SupportedAndPartiallyEnabled,
    SupportedAndFullyEnabled,
    SupportedButDisabled
}
