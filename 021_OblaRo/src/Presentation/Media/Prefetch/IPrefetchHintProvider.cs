using System.Collections.Generic;

using OblaRo.Graphics.Media.Prefetch;
using OblaRo.Models;

namespace OblaRo.Presentation.Media.Prefetch
{
    /// <summary>
    /// Describes a provider of prefetch hints for a record.
    /// </summary>
    public interface IPrefetchHintProvider
    {
        /// <summary>
        /// Gets the prefetch hints for the specified record.
        /// </summary>
        /// <param name="record">The record for which hints are retrieved.</param>
        /// <returns>The list of prefetch hints.</returns>
        List<PrefetchHint> GetHints(IMediaRecord record);
    }
}
