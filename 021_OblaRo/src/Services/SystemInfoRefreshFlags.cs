/*
 * Bit flags that choose which parts of system information a refresh updates; All sets the low 24
 * bits, so it covers every listed flag.
 */
namespace OblaRo.Services;

[Flags]
public enum SystemInfoRefreshFlags
{
    PlatformName = 1,
    FileManagerName = 2,
    GpuAccelerationStatus = 4,
    Displays = 16,
    DisplayAdapters = 32,
    Processor = 128,
    BrowserName = 256,
    MemoryUsage = 512,
    UiSettings = 2048,
    All = 16777215,
}
