/*
 * Wraps one get-only ProxySettings and passes defaults and copying to it, filling the
 * destination's own Proxy instead of replacing it.
 */
namespace OblaRo.Settings;

public class LicenseSettings : Settings<LicenseSettings>
{
	public ProxySettings Proxy { get; } = new ProxySettings();

	public override void SetDefaults()
	{
		Proxy.SetDefaults();
	}

	public override void CopyTo(LicenseSettings destination, bool deepCopy = false)
	{
		Proxy.CopyTo(destination.Proxy);
	}
}
