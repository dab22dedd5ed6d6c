/*
 * Settings type whose defaults add the audiovisual player, encoder and probe defaults after the
 * base defaults.
 */
using OblaRo.IO;
using OblaRo.Services;

namespace OblaRo.Settings;

/// <summary>
/// Not a singleton.
/// </summary>
[ServiceRegistration(CreationPolicy.NewInstance, new[] { typeof(IAppSettings) })]
public class MacAppSettings : AppSettings
{
	public MacAppSettings(ISettingsSerializer serializer, IOblaRoContext oblaRoContext)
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

	protected void SetAvPlaybackSettingDefaults()
	{
		Audiovisuals.Player.SetDefaults();
	}

	protected void SetAvEncoderSettingDefaults()
	{
		Audiovisuals.Encoder.SetDefaults();
		// Assigned after the encoder's own SetDefaults, so that call cannot overwrite it.
		Audiovisuals.Encoder.HardwareDevice = "auto";
	}

	protected void SetProbeSettingDefaults()
	{
		Audiovisuals.Probe.SetDefaults();
	}

	// Returns a new MacAppSettings over the same serializer and context, so an empty clone still
	// applies these Mac defaults.
	public override AppSettings CloneEmpty()
		=> new MacAppSettings(Serializer, OblaRoContext);
}
