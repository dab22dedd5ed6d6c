/*
 * Player settings with nothing of their own. The sealed SetDefaults is empty and does not call
 * base.SetDefaults, so the constructor leaves every base value as the base class set it.
 */
using OblaRo.Collections;
using OblaRo.Media;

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
