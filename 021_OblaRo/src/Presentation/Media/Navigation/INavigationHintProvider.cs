using OblaRo.Graphics.Composition;
using OblaRo.Models;

namespace OblaRo.Presentation.Media.Navigation
{
    /// <summary>
    /// Describes a provider of navigation hints for a record.
    /// </summary>
    public interface INavigationHintProvider
    {
        /// <summary>
        /// Gets the navigation hints for the specified record.
        /// </summary>
        /// <param name="record">The record for which hints are retrieved.</param>
        /// <param name="activeIndex">The index of the active hint.</param>
        /// <returns>The list of navigation hints.</returns>
        NavigationHintList GetHints(IMediaRecord record, out int activeIndex);
    }
}
