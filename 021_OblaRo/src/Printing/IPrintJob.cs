using System.Collections.Generic;

using OblaRo.Models;

namespace OblaRo.Printing
{
    /// <summary>
    /// Describes a single print job that will queue one file.
    /// </summary>
    public interface IPrintJob
    {
        /// <summary>
        /// Gets the name of the print job and file in the print queue.
        /// </summary>
        string Name { get; }

        /// <summary>
        /// Media records that go into the single file this job queues.
        /// </summary>
        IReadOnlyList<IMediaRecord> Records { get; }

        IPrintContext PrintContext { get; }
    }
}
