/*
 * Carries the wallet license key between ProSyncSettings and its XML form; CopyTo writes the key
 * back only when the wrapper yields a value.
 */
using System.Xml.Serialization;
using OblaRo.Dto;
using OblaRo.Settings;

namespace OblaRo.Dto;

[XmlType("ProSyncSettings")]
public class ProSyncSettingsDto : DataTransferObject<ProSyncSettings>
{
	public ProSyncSettingsDto() { }

	public ProSyncSettingsDto(ProSyncSettings s) { WalletLicenseKey = Dto.Create(s.WalletLicenseKey, false); }

	public override void CopyTo(ProSyncSettings destination, bool deepCopy = false)
	{
		if (WalletLicenseKey.TryGetValue(out var licenseKey))
		{
			destination.WalletLicenseKey = licenseKey;
		}
	}

	public StringDto? WalletLicenseKey { get; set; }
}
