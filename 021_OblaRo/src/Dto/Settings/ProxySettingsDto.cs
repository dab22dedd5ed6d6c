/*
 * Carries proxy host, port and credentials to and from XML. The settings type is named in full
 * because OblaRo.Settings is not imported here.
 */
using System.Xml.Serialization;

namespace OblaRo.Dto.Settings;

[XmlType("ProxySettings")]
public class ProxySettingsDto : DataTransferObject<OblaRo.Settings.ProxySettings>
{
    public ProxySettingsDto() { }

    public ProxySettingsDto(OblaRo.Settings.ProxySettings s)
    {
        this.Host = s.Host;
        this.Port = Dto.Create(s.Port);
        this.Username = s.Username;
        this.Password = s.Password;
        this.Domain = s.Domain;
    }

    public override void CopyTo(OblaRo.Settings.ProxySettings destination, bool deepCopy = false)
    {
        // Each string is copied only when non-empty, so a blank value in the file leaves the
        // destination's value in place. Port follows the usual TryGetValue rule.
        if (!string.IsNullOrEmpty(this.Host))
            destination.Host = this.Host;

        if (this.Port.TryGetValue(out var port))
            destination.Port = port;

        if (!string.IsNullOrEmpty(this.Username))
            destination.Username = this.Username;

        if (!string.IsNullOrEmpty(this.Password))
            destination.Password = this.Password;

        if (!string.IsNullOrEmpty(this.Domain))
            destination.Domain = this.Domain;
    }

    public string Host { get; set; }
    public ValueDto<int> Port { get; set; }
    public string Username { get; set; }
    public string Password { get; set; }
    public string Domain { get; set; }
}
