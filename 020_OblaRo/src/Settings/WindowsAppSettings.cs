/*
 * Adds Windows-specific defaults on top of the base application settings: player, encoder and
 * probe settings are reset. The encoder's hardware-device choices are replaced with five fixed
 * options, defaulting to automatic selection.
 */
using OblaRo.Collections;
using OblaRo.IO;
using OblaRo.Media;
using OblaRo.Services;

namespace OblaRo.Settings;

[ServiceRegistration(typeof(IAppSettings))]
public class WindowsAppSettings : AppSettings
{
    public WindowsAppSettings(ISettingsSerializer serializer, IOblaRoContext oblaRoContext)
        : base(serializer, oblaRoContext)
    {
    }

    public override void SetDefaults()
    {
        base.SetDefaults();

        SetAvPlaybackSettingDefaults();
        SetAvEncoderSettingDefaults();
        SetProbeSettingDefaults();
    }

    protected void SetAvPlaybackSettingDefaults() => Audiovisuals.Player.SetDefaults();

    protected void SetAvEncoderSettingDefaults()
    {
        var encoder = Audiovisuals.Encoder;
        encoder.SetDefaults();
        // Clearing first stops the options from accumulating each time defaults are applied.
        encoder.HardwareDeviceOptions.Clear();
        encoder.HardwareDeviceOptions.Add(Option.Create("Automatic (recommended)", "auto", false));
        // Each option's value is the string form of the matching FFmpegDevices member.
        encoder.HardwareDeviceOptions.Add(Option.Create("Software encoder", FFmpegDevices.SoftwareOnly.ToString(), false));
        encoder.HardwareDeviceOptions.Add(Option.Create("Media Foundation encoder", FFmpegDevices.MediaFoundation.ToString(), false));
        encoder.HardwareDeviceOptions.Add(Option.Create("Intel QuickSync Video encoder", FFmpegDevices.DefaultIntel.ToString(), false));
        encoder.HardwareDeviceOptions.Add(Option.Create("Nvidia NVENC encoder", FFmpegDevices.DefaultNvidia.ToString(), false));
        // This must equal the value of the first option, "auto".
        encoder.HardwareDevice = "auto";
    }

    protected void SetProbeSettingDefaults() => Audiovisuals.Probe.SetDefaults();

    /// <summary>
    /// Builds a new instance from the same serializer and context.
    /// </summary>
    public override AppSettings CloneEmpty() => new WindowsAppSettings(Serializer, OblaRoContext);
}
