/*
 * Encoder settings with no values of their own. Validate returns true without using the file
 * manager, and SetDefaults does nothing. No constructor is declared, so only base construction
 * runs.
 */
using OblaRo.IO;
using OblaRo.Media;

namespace OblaRo.Settings
{
    public class NativeTranscodeEngineSettings : AudiovisualEncoderSettings
    {
        /// <inheritdoc />
        public override bool Validate(IFileManager fileManager)
            => true;

        /// <inheritdoc />
        public override AudiovisualEncoderSettings CloneEmpty()
            => new NativeTranscodeEngineSettings();

        /// <inheritdoc />
        public override void SetDefaults()
        {
        }
    }
}
