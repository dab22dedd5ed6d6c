/*
 * Packs the UI framework, OS and CPU architecture into one int: architecture in bits 0–7, OS in
 * bits 8–23 and UI in bits 24–30. Each field has its own Mask_ value, and the fields never
 * overlap. For example, Windows_x64 is (1<<24)|(1<<8)|(1<<1), which equals 16777474.
 */
namespace OblaRo;

[Flags]
public enum PlatformCode
{
    Unknown = 0,
    Flag_UI_MicrosoftWpf = (1 << 24),
    Flag_UI_AvaloniaXpf = (1 << 25),
    /// <summary>
    /// The UI mask 127&lt;&lt;24 stops at bit 30, which leaves the sign bit clear.
    /// </summary>
    Mask_UI = (127 << 24),

    Flag_OS_Windows = (1 << 8),
    Flag_OS_Linux = (1 << 9),
    Flag_OS_Android = (1 << 10),
    Flag_OS_macOS = (1 << 11),
    Flag_OS_iOS = (1 << 12),
    Flag_OS_iPadOS = (1 << 13),
    Flag_OS_tvOS = (1 << 14),
    Flag_OS_watchOS = (1 << 15),
    Flag_OS_visionOS = (1 << 16),
    Mask_OS = (0xFFFF << 8),

    Flag_Arch_x86 = 1 << 0,
    Flag_Arch_x64 = 1 << 1,
    Flag_Arch_Arm32 = 1 << 2,
    Flag_Arch_Arm64 = 1 << 3,
    Mask_Arch = 255,

    Mask_OS_Apple = Flag_OS_macOS | Flag_OS_iOS | Flag_OS_iPadOS | Flag_OS_tvOS | Flag_OS_watchOS | Flag_OS_visionOS,
    Mask_Arch_32Bit = Flag_Arch_x86 | Flag_Arch_Arm32,
    Mask_Arch_64Bit = Flag_Arch_x64 | Flag_Arch_Arm64,

    Windows_x86 = Flag_UI_MicrosoftWpf | Flag_OS_Windows | Flag_Arch_x86,
    Windows_x64 = Flag_UI_MicrosoftWpf | Flag_OS_Windows | Flag_Arch_x64,
    Windows_Arm64 = Flag_UI_MicrosoftWpf | Flag_OS_Windows | Flag_Arch_Arm64,
    /// <summary>
    /// The _Any members set every architecture bit through Mask_Arch. ANDing one of them with
    /// Mask_Arch gives 255, not a single flag.
    /// </summary>
    Windows_Any = Flag_UI_MicrosoftWpf | Flag_OS_Windows | Mask_Arch,
    
    MacOS_x64 = Flag_UI_AvaloniaXpf | Flag_OS_macOS | Flag_Arch_x64,
    MacOS_Arm64 = Flag_UI_AvaloniaXpf | Flag_OS_macOS | Flag_Arch_Arm64,
    MacOS_Any = Flag_UI_AvaloniaXpf | Flag_OS_macOS | Mask_Arch,

}
