using System.Runtime.InteropServices;

namespace OblaRo;

/// <summary>
/// The platform the running build targets and the platform it runs on. They differ in architecture when a
/// build runs emulated (e.g. an x64 build on an ARM64 machine).
/// </summary>
public sealed class PlatformInfo
{
    public PlatformInfo(PlatformDescriptor target, PlatformDescriptor runtime)
    {
        Target = target;
        Runtime = runtime;
    }

    /// <summary>
    /// Gets the platform of the running process.
    /// </summary>
    public static PlatformInfo Current { get; } = new(
        PlatformDescriptor.Detect(RuntimeInformation.ProcessArchitecture),
        PlatformDescriptor.Detect(RuntimeInformation.OSArchitecture));

    /// <summary>
    /// Gets the platform the build targets (the process's architecture).
    /// </summary>
    public PlatformDescriptor Target { get; }

    /// <summary>
    /// Gets the platform the build runs on (the operating system's architecture).
    /// </summary>
    public PlatformDescriptor Runtime { get; }
}
