/*
 * Async message carrying the new license status for handlers to act on.
 */
using OblaRo.Licensing;

namespace OblaRo.Messaging;

public class LicenseStatusChangedMessage : AsyncMessage
{
    public LicenseStatusChangedMessage(LicenseStatus status)
    {
        Status = status;
    }

    public LicenseStatus Status { get; }
}
