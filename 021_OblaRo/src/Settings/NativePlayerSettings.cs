using OblaRo.Collections;
using OblaRo.Media;
using Version = OblaRo.Globals.Platform.Version;

namespace OblaRo.Settings
{
    public class NativePlayerSettings : AudiovisualPlayerSettings
    {
        public NativePlayerSettings()
        {
            SetDefaults();
        }

        /// <inheritdoc />
        public override AudiovisualPlayerSettings CloneEmpty()
            => new NativePlayerSettings();

        /// <inheritdoc />
        public sealed override void SetDefaults()
        {
        }
    }
}
