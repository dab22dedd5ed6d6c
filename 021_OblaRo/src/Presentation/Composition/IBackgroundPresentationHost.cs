using System;

using OblaRo.Graphics.Composition;

namespace OblaRo.Presentation.Composition
{
    /// <summary>
    /// Describes a host that composes presentation content in the background.
    /// </summary>
    public interface IBackgroundPresentationHost : ICompositionHost
    {
        /// <summary>
        /// Gets the composer used by the host.
        /// </summary>
        IPresentationComposer Composer { get; }

        /// <summary>
        /// Seeks the clocks of the host to the specified position.
        /// </summary>
        /// <param name="position">The position to seek to.</param>
        void SeekClocks(TimeSpan position);

        /// <summary>
        /// Seeks the media of the host to the specified position.
        /// </summary>
        /// <param name="position">The position to seek to or null.</param>
        /// <returns>The result count of the seek operation.</returns>
        int SeekMedia(TimeSpan? position);

        /// <summary>
        /// Gets or sets a value indicating whether the presentation background is shown.
        /// </summary>
        bool ShowsPresentationBackground { get; set; }
    }
}
