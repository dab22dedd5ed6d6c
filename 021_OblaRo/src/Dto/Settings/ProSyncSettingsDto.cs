/*
 * Round-trips the wallet license key of ProSyncSettings through XML, restoring it only when the
 * StringDto wrapper yields a value.
 */
#nullable enable

using System.Xml.Serialization;
using OblaRo.Settings;
using static OblaRo.Dto.Dto;

namespace OblaRo.Dto.Settings;

[XmlType(TypeName = "ProSyncSettings")]
public class ProSyncSettingsDto : DataTransferObject<ProSyncSettings>
{
    public ProSyncSettingsDto()
    {
    }

    public ProSyncSettingsDto(ProSyncSettings s)
    {
        WalletLicenseKey = Create(s.WalletLicenseKey);
    }


    public override void CopyTo(ProSyncSettings destination, bool deepCopy = false)
    {
        if (WalletLicenseKey.TryGetValue(out string? wlk))
        {
            // The ! silences the nullable warning on wlk once TryGetValue has succeeded.
            destination.WalletLicenseKey = wlk!;
        }
    }


    public StringDto WalletLicenseKey { get; set; }
}
