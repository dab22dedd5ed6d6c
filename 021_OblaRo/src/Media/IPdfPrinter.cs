using OblaRo.Printing;
using OblaRo.Threading;
using System.Threading.Tasks;

namespace OblaRo.Media
{
    /// <summary>
    /// Provides a mechanism for printing PDFs.
    /// </summary>
    public interface IPdfPrinter
    {
        /// <summary>
        /// Prints the PDF located at <paramref name="path"/>.
        /// </summary>
        /// <remarks>
        /// A method for printing PDFs different from <see cref="IPrinter"/> is used for reasons of efficiency (because the file need only be read once).
        /// </remarks>
        Task Print(IPrintSession session, int jobIndex, string path, IExecutionStatus status);
    }
}
