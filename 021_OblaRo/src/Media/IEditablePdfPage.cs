/*
 * A stampable PDF page that writes itself to a stream with cancellation; the second overload also
 * takes suppressStampsWithName.
 */
using System.IO;
using System.Threading;

namespace OblaRo.Media;

public interface IEditablePdfPage
    : IStampableFile, IPdfPage
{
    void WritePage(Stream output, CancellationToken token = default);
    void WritePage(Stream output, string suppressStampsWithName, CancellationToken token = default);
}
