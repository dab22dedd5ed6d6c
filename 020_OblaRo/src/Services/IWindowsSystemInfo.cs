using System.Threading;
using System.Threading.Tasks;
using OblaRo.Devices;

namespace OblaRo.Services;

/// <summary>
/// The system information of the Windows program, with the Windows printers.
/// </summary>
public interface IWindowsSystemInfo : ISystemInfo
{
    new Task<IReadOnlyList<IWindowsPrinter>> GetPrinters(CancellationToken token);
}
