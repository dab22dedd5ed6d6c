using System.Runtime.InteropServices;

namespace OblaRo;

/// <summary>
/// Describes one platform: its UI stack, operating system and architecture, as a <see cref="PlatformCode"/>.
/// </summary>
/// <param name="Code">The platform's code.</param>
public readonly record struct PlatformDescriptor(PlatformCode Code)
{
    public bool IsMicrosoftWpf => Code.HasFlag(PlatformCode.Flag_UI_MicrosoftWpf);
    public bool IsAvaloniaXpf => Code.HasFlag(PlatformCode.Flag_UI_AvaloniaXpf);
    public bool IsWindows => Code.HasFlag(PlatformCode.Flag_OS_Windows);
    public bool IsMacOs => Code.HasFlag(PlatformCode.Flag_OS_macOS);
    public bool IsLinux => Code.HasFlag(PlatformCode.Flag_OS_Linux);
    public bool Is64Bit => (Code & PlatformCode.Mask_Arch_64Bit) != 0;
    public bool IsX64 => Code.HasFlag(PlatformCode.Flag_Arch_x64);
    public bool IsArm64 => Code.HasFlag(PlatformCode.Flag_Arch_Arm64);

    /// <summary>
    /// Gets the name of the operating system: lower case for use in identifiers, file names and URLs (e.g.
    /// "windows"), or for display (e.g. "Windows").
    /// </summary>
    public string GetOsName(bool asIdentifier = false)
    {
        var name = (Code & PlatformCode.Mask_OS) switch
        {
            PlatformCode.Flag_OS_Windows => "Windows",
            PlatformCode.Flag_OS_Linux => "Linux",
            PlatformCode.Flag_OS_Android => "Android",
            PlatformCode.Flag_OS_macOS => "macOS",
            PlatformCode.Flag_OS_iOS => "iOS",
            PlatformCode.Flag_OS_iPadOS => "iPadOS",
            PlatformCode.Flag_OS_tvOS => "tvOS",
            PlatformCode.Flag_OS_watchOS => "watchOS",
            PlatformCode.Flag_OS_visionOS => "visionOS",
            _ => "Unknown"
        };
        return asIdentifier ? name.ToLowerInvariant() : name;
    }

    /// <summary>
    /// Gets the name of the architecture: lower case for use in identifiers and folder names (e.g. "x64"), or
    /// for display (e.g. "x64", "ARM64").
    /// </summary>
    public string GetArchitectureName(bool asIdentifier = false)
    {
        var name = (Code & PlatformCode.Mask_Arch) switch
        {
            PlatformCode.Flag_Arch_x86 => "x86",
            PlatformCode.Flag_Arch_x64 => "x64",
            PlatformCode.Flag_Arch_Arm32 => "ARM",
            PlatformCode.Flag_Arch_Arm64 => "ARM64",
            _ => "Unknown"
        };
        return asIdentifier ? name.ToLowerInvariant() : name;
    }

    /// <summary>
    /// Gets the platform's name: an identifier such as "windows-x64", or a display name such as "Windows (x64)".
    /// </summary>
    public string GetName(bool asIdentifier = false) =>
        asIdentifier
            ? $"{GetOsName(true)}-{GetArchitectureName(true)}"
            : $"{GetOsName()} ({GetArchitectureName()})";

    /// <summary>
    /// Builds the code of the running machine.
    /// </summary>
    /// <param name="architecture">The architecture to describe: the process's or the operating system's.</param>
    public static PlatformDescriptor Detect(Architecture architecture)
    {
        var os = OperatingSystem.IsWindows() ? PlatformCode.Flag_OS_Windows
            : OperatingSystem.IsMacOS() ? PlatformCode.Flag_OS_macOS
            : OperatingSystem.IsLinux() ? PlatformCode.Flag_OS_Linux
            : OperatingSystem.IsAndroid() ? PlatformCode.Flag_OS_Android
            : OperatingSystem.IsIOS() ? PlatformCode.Flag_OS_iOS
            : OperatingSystem.IsTvOS() ? PlatformCode.Flag_OS_tvOS
            : OperatingSystem.IsWatchOS() ? PlatformCode.Flag_OS_watchOS
            : PlatformCode.Unknown;
        // Windows runs the Microsoft WPF stack; macOS runs the WPF API on Avalonia XPF.
        var ui = os switch
        {
            PlatformCode.Flag_OS_Windows => PlatformCode.Flag_UI_MicrosoftWpf,
            PlatformCode.Flag_OS_macOS => PlatformCode.Flag_UI_AvaloniaXpf,
            _ => PlatformCode.Unknown
        };
        var arch = architecture switch
        {
            Architecture.X86 => PlatformCode.Flag_Arch_x86,
            Architecture.X64 => PlatformCode.Flag_Arch_x64,
            Architecture.Arm => PlatformCode.Flag_Arch_Arm32,
            Architecture.Arm64 => PlatformCode.Flag_Arch_Arm64,
            _ => PlatformCode.Unknown
        };
        return new PlatformDescriptor(ui | os | arch);
    }
}
