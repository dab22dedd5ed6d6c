/*
 * Keeps a license key string and a nested forced-aligner settings object, and resets, copies and
 * compares the two together.
 */
namespace OblaRo.Settings;

public class ProSyncSettings : SettingsBase<ProSyncSettings>
{
	public ForcedAlignerSettings ForcedAlignerSettings { get; } = new();

	public ProSyncSettings()
	{
		// SetDefaults is sealed, so calling it from the constructor cannot run a subclass
		// override.
		SetDefaults();
	}

	public override ProSyncSettings CloneEmpty() => new();

	public sealed override void SetDefaults()
	{
		WalletLicenseKey = default;
		ForcedAlignerSettings.SetDefaults();
	}

	public override void CopyTo(ProSyncSettings other, bool deepCopy = false)
	{
		base.CopyTo(other, deepCopy);
		other.WalletLicenseKey = WalletLicenseKey;
		// The nested settings are get-only, so their values are copied into the destination's
		// existing instance.
		ForcedAlignerSettings.CopyTo(other.ForcedAlignerSettings, deepCopy);
	}

	public override bool IsEquivalent(object? other, Tolerance tolerance)
	{
		if (other is not ProSyncSettings otherSettings)
			return false;

		// An exact string match is required. The tolerance applies only to the nested comparison.
		if (WalletLicenseKey != otherSettings.WalletLicenseKey)
			return false;

		if (!ForcedAlignerSettings.IsEquivalent(otherSettings.ForcedAlignerSettings, tolerance))
			return false;

		return true;
	}

	public string? WalletLicenseKey { get; set; }
}
