using OblaRo.Spatial;

namespace OblaRo.Graphics.Media;

/// <summary>
/// Hands out leases on shared media sessions. The caller disposes each lease it takes.
/// </summary>
public interface ISessionLeaseProvider
{
    SessionLease AcquireLease(MediaDescriptor key, SizeI? resolution = default);
}
