/*
 * Creates the licence server's activation and licence-file service objects, each passed through
 * one generic step that sets a web proxy when a proxy host is configured. If that step throws, it
 * stores a server-inaccessible error in LastError and answers null, so a caller checks for null
 * before reading LastError.
 */
using System.Net;
using com.softwarekey.Client.Licensing;
using OblaRo.Settings;

namespace OblaRo.Licensing.SoftwareKey;

/// <summary>
/// Makes the licence server's web service objects, through the configured proxy.
/// </summary>
internal class SoloWebServiceHelper(ProxySettings proxySettings)
{
    public XmlActivationService? CreateXmlActivationServiceObject() => Configure(new XmlActivationService());

    public XmlLicenseFileService? CreateXmlLicenseFileServiceObject() => Configure(new XmlLicenseFileService());

    private T? Configure<T>(T service) where T : LicenseWebService
    {
        try
        {
            if (!string.IsNullOrWhiteSpace(proxySettings.Host))
            {
                var proxy = new WebProxy(proxySettings.Host, proxySettings.Port);
                // Credentials go on the proxy only when a user name is given.
                if (!string.IsNullOrEmpty(proxySettings.Username))
                    proxy.Credentials = new NetworkCredential(proxySettings.Username, proxySettings.Password, proxySettings.Domain);
                service.Proxy = proxy;
            }

            return service;
        }
        catch (Exception ex)
        {
            LastError = new LicenseError(LicenseError.ServerInaccessible, ex);
            return null;
        }
    }

    public LicenseError LastError { get; private set; } = new(0);
}
