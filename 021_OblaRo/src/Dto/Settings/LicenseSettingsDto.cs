/*
 * Holds only the proxy part of LicenseSettings and passes both directions through
 * ProxySettingsDto.
 */
using System.Xml.Serialization;
using OblaRo.Settings;

namespace OblaRo.Dto.Settings;

[XmlType("LicenseSettings")]
public class LicenseSettingsDto : DataTransferObject<LicenseSettings>
{
    public LicenseSettingsDto() { }

    public LicenseSettingsDto(LicenseSettings s)
    {
        this.Proxy = new ProxySettingsDto(s.Proxy);
    }

    public override void CopyTo(LicenseSettings destination, bool deepCopy = false)
    {
        // A file without a Proxy element leaves destination.Proxy unchanged, and deepCopy is
        // passed through.
        this.Proxy?.CopyTo(destination.Proxy, deepCopy);
    }

    public ProxySettingsDto Proxy { get; set; }
}
