/*
 * Probe settings with no values of their own. SetDefaults does nothing, and CloneEmpty returns a
 * new instance carrying only what the base class sets up.
 */
using OblaRo.Media;

namespace OblaRo.Settings
{
    public class FileExtensionAudiovisualProbeSettings : AudiovisualProbeSettings
    {
        /// <inheritdoc />
        public override AudiovisualProbeSettings CloneEmpty()
            => new FileExtensionAudiovisualProbeSettings();

        /// <inheritdoc />
        public override void SetDefaults()
        {
        }
    }
}
