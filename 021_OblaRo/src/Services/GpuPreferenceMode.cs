/*
 * GPU choice: system default, power saving, high performance, or a specific adapter.
 */
namespace OblaRo.Services;

public enum GpuPreferenceMode
{
    SystemDefault,
    PowerSaving,
    HighPerformance,
    SpecificAdapter
}
