/*
 * Declares printing services that join a canvas context with dispatcher access and link back to
 * the print service that owns them.
 */
using OblaRo.Collections;
using OblaRo.Threading;
using OblaRo.Drawing;

namespace OblaRo.Printing
{
    /// <summary>
    /// Represents services used for document printing.
    /// </summary>
    public interface IPrintContext : ICanvasContext, IHasDispatcher
    {
        /// <summary>
        /// jobIndex is nullable, so a caller may pass no job index.
        /// </summary>
        IReadOnlyArray<PrintJobPage> GetPageInfo(IPrintSession session, int? jobIndex, IExecutionStatus status);

        WorkOperation GetPageInfoOp { get; }

        IPrintService PrintService { get; }
    }
}
